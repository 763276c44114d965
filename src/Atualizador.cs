using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace TaldaRa.Launcher;

// Confere os arquivos do cliente contra o manifesto e baixa os que faltam ou mudaram.
internal sealed class Atualizador
{
    /// <summary>
    /// With "N1" and pt-BR the decimal separator is a comma, so 0.5 MB is shown as "0,5 MB". The
    /// tests expect this format.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly string _baseDir;
    private readonly IProgress<ProgressoAtualizacao> _progresso;

    public Atualizador(string baseDir, IProgress<ProgressoAtualizacao> progresso)
    {
        _baseDir = baseDir;
        _progresso = progresso;
    }

    public async Task<Manifesto?> BaixarManifestoAsync(string url, int timeoutSeconds, CancellationToken ct)
    {
        string json = await Rede.TextoAsync(url, timeoutSeconds, ct);
        if (string.IsNullOrWhiteSpace(json)) return null;

        Manifesto? manifesto = JsonSerializer.Deserialize<Manifesto>(json, LocalConfig.Json);
        // The manifest keeps its own URL so that BaixarAsync can resolve each file path relative
        // to it.
        if (manifesto != null) manifesto.Endereco = url;
        return manifesto;
    }

    /// <returns>Os arquivos que faltam ou diferem em tamanho ou hash.</returns>
    public List<ArquivoManifesto> Verificar(Manifesto manifesto, EstadoLocal estado, CancellationToken ct)
    {
        var pendentes = new List<ArquivoManifesto>();
        int total = manifesto.Arquivos.Count;

        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            ArquivoManifesto arquivo = manifesto.Arquivos[i];
            _progresso.Report(new ProgressoAtualizacao("Verificando arquivos do jogo...", i, total,
                $"arquivo {i + 1} de {total}  ·  {arquivo.Caminho}", 0, 0));

            // The size check comes before any hashing. A missing file or one of the wrong length
            // is pending and is never read.
            var info = new FileInfo(Local(arquivo.Caminho));
            if (!info.Exists || info.Length != arquivo.Tamanho)
            {
                pendentes.Add(arquivo);
                continue;
            }

            // Mesmo tamanho e data de quando foi conferido: o hash guardado ainda vale.
            if (estado.Arquivos.TryGetValue(arquivo.Caminho, out ArquivoConferido? conferido) &&
                conferido.Tamanho == info.Length && conferido.Modificado == info.LastWriteTimeUtc)
            {
                if (!IgualHash(conferido.Sha256, arquivo.Sha256)) pendentes.Add(arquivo);
                continue;
            }

            // The fresh hash is stored even when it does not match. A later check then skips
            // reading this file as long as its size and date stay the same.
            string hash = Hash(info.FullName);
            estado.Arquivos[arquivo.Caminho] = new ArquivoConferido(info.Length, info.LastWriteTimeUtc, hash);
            if (!IgualHash(hash, arquivo.Sha256)) pendentes.Add(arquivo);
        }

        return pendentes;
    }

    public async Task BaixarAsync(Manifesto manifesto, List<ArquivoManifesto> pendentes, EstadoLocal estado, CancellationToken ct)
    {
        // The progress total is the sum of the manifest sizes, not the Content-Length values.
        // "antes" also advances by manifest size.
        long total = pendentes.Sum(p => p.Tamanho);
        long antes = 0;
        // Each path resolves against the manifest URL, replacing its last segment. For example,
        // ".../patch/manifest.json" plus "item.txt" gives ".../patch/item.txt".
        var origem = new Uri(manifesto.Endereco);

        for (int i = 0; i < pendentes.Count; i++)
        {
            ArquivoManifesto arquivo = pendentes[i];
            string destino = Local(arquivo.Caminho);
            string parcial = destino + ".parcial";
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

            string contagem = $"arquivo {i + 1} de {pendentes.Count}";
            await Rede.ArquivoAsync(new Uri(origem, arquivo.Caminho).AbsoluteUri, parcial, (feito, tamanho) =>
                _progresso.Report(new ProgressoAtualizacao($"Baixando {arquivo.Caminho}", antes + feito, total,
                    $"{contagem}  ·  {Mb(antes + feito)} de {Mb(total)}", feito, tamanho > 0 ? tamanho : arquivo.Tamanho)),
                ct);

            // O arquivo antigo so e trocado quando o novo chegou inteiro e confere.
            string hash = await Task.Run(() => Hash(parcial), ct);
            if (!IgualHash(hash, arquivo.Sha256))
            {
                File.Delete(parcial);
                throw new InvalidDataException(
                    $"O arquivo '{arquivo.Caminho}' chegou diferente do esperado (o hash não confere). Tente de novo.");
            }

            // File.Move without overwrite fails when the target exists, so the old file is removed
            // first.
            if (File.Exists(destino)) File.Delete(destino);
            File.Move(parcial, destino);

            var info = new FileInfo(destino);
            estado.Arquivos[arquivo.Caminho] = new ArquivoConferido(info.Length, info.LastWriteTimeUtc, hash);
            antes += arquivo.Tamanho;
        }

        // Progress<T> entrega cada relatorio por Post na janela; ceder a vez aqui faz os
        // que ainda estao na fila chegarem antes de quem chamou esconder as barras.
        await Task.Yield();
    }

    private string Local(string caminho)
        => Path.Combine(_baseDir, caminho.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// For example, 1572864 bytes gives "1,5 MB", and 19 bytes gives "0,0 MB".
    /// </summary>
    internal static string Mb(long bytes) => (bytes / (1024.0 * 1024.0)).ToString("N1", Br) + " MB";

    /// <summary>
    /// Case is ignored because Hash writes lowercase hex while manifests may carry uppercase hex.
    /// </summary>
    private static bool IgualHash(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Hash(string caminho)
    {
        using var sha = SHA256.Create();
        using FileStream arquivo = File.OpenRead(caminho);
        // This yields 64 lowercase hex characters with no dashes.
        return BitConverter.ToString(sha.ComputeHash(arquivo)).Replace("-", "").ToLowerInvariant();
    }
}
