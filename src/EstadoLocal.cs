using System.Text.Json;

namespace TaldaRa.Launcher;

// O que ja foi instalado e conferido, para nao recalcular o hash de arquivo que nao mudou.
internal sealed class EstadoLocal
{
    internal const string NomeArquivo = "launcher-estado.json";

    // Versao do manifesto instalada por inteiro.
    public string? Versao { get; set; }
    public Dictionary<string, ArquivoConferido> Arquivos { get; set; } = [];

    public static EstadoLocal Carregar(string baseDir)
    {
        try
        {
            return JsonSerializer.Deserialize<EstadoLocal>(
                       File.ReadAllText(Path.Combine(baseDir, NomeArquivo)), LocalConfig.Json) ?? new EstadoLocal();
        }
        catch (Exception)
        {
            return new EstadoLocal();
        }
    }

    public void Salvar(string baseDir)
        => File.WriteAllText(Path.Combine(baseDir, NomeArquivo), JsonSerializer.Serialize(this, LocalConfig.Json));
}

// Tamanho e data de gravacao de quando o hash foi conferido.
internal sealed record ArquivoConferido(long Tamanho, DateTime Modificado, string Sha256);
