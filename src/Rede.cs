namespace TaldaRa.Launcher;

// Downloads do launcher: config remota, manifesto, arquivos do jogo e o proprio launcher.
internal static class Rede
{
    /// <summary>
    /// A single client is shared by every request the launcher makes.
    /// </summary>
    private static readonly HttpClient Cliente = new();

    public static async Task<string> TextoAsync(string url, int timeoutSeconds, CancellationToken ct)
    {
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is linked to the caller's token. It covers both the request and reading the
        // whole body.
        limite.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            using HttpResponseMessage resposta = await Cliente.GetAsync(url, limite.Token);
            resposta.EnsureSuccessStatusCode();
            return await resposta.Content.ReadAsStringAsync();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only a cancellation the caller did not ask for becomes a TimeoutException. The
            // caller's own cancellation propagates unchanged.
            throw new TimeoutException($"{url} não respondeu em {timeoutSeconds} s.");
        }
    }

    // Grava a resposta em 'destino', informando (bytes feitos, bytes do arquivo).
    public static async Task ArquivoAsync(string url, string destino, Action<long, long> progresso, CancellationToken ct)
    {
        using HttpResponseMessage resposta = await Cliente.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resposta.EnsureSuccessStatusCode();
        // This is 0 when the server sends no Content-Length, and callers fall back to their own
        // size.
        long total = resposta.Content.Headers.ContentLength ?? 0;

        using Stream origem = await resposta.Content.ReadAsStreamAsync();
        using FileStream saida = File.Create(destino);
        var buffer = new byte[81920];
        long feito = 0;
        int lidos;
        while ((lidos = await origem.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            await saida.WriteAsync(buffer, 0, lidos, ct);
            feito += lidos;
            progresso(feito, total);
        }
    }
}
