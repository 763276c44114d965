using System.Text.Json.Serialization;

namespace TaldaRa.Launcher;

// Lista dos arquivos do cliente publicada no servidor (JSON em snake_case).
internal sealed class Manifesto
{
    public string Versao { get; set; } = "";
    public List<ArquivoManifesto> Arquivos { get; set; } = [];

    // De onde o manifesto veio: os arquivos ficam nos caminhos relativos a ele.
    [JsonIgnore]
    public string Endereco { get; set; } = "";
}

internal sealed class ArquivoManifesto
{
    // Relativo a pasta do cliente, separado por '/'.
    public string Caminho { get; set; } = "";
    public long Tamanho { get; set; }
    public string Sha256 { get; set; } = "";
}
