/*
 * Shared test helpers: a loopback HTTP server that serves stored bytes by path and records each
 * requested path, a temp folder deleted on dispose, and a progress sink that collects reports
 * synchronously. The server finds a free port, then answers requests in a background loop until
 * disposed.
 */
using System.Net;
using System.Net.Sockets;

namespace TaldaRa.Launcher.Tests;

// Servidor HTTP em 127.0.0.1 que responde com os bytes guardados em Arquivos.
internal sealed class ServidorTeste : IDisposable
{
    private readonly HttpListener _listener = new();

    public Dictionary<string, byte[]> Arquivos { get; } = [];
    /// <summary>
    /// Filled from the background loop under a lock on itself, so readers should lock it too.
    /// </summary>
    public List<string> Pedidos { get; } = [];
    public string Url { get; }

    public ServidorTeste()
    {
        // Port 0 lets the OS pick a free port; stopping the socket releases it so HttpListener can
        // bind the same number.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int porta = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();

        Url = $"http://127.0.0.1:{porta}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(Atender);
    }

    private async Task Atender()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // After Dispose closes the listener, this await throws and the loop ends quietly.
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            // "/config.json" becomes "config.json", matching the keys of Arquivos.
            string caminho = ctx.Request.Url!.AbsolutePath.TrimStart('/');
            lock (Pedidos) Pedidos.Add(caminho);
            // An unknown path gets a 404 with an empty body.
            if (Arquivos.TryGetValue(caminho, out byte[]? dados))
            {
                ctx.Response.ContentLength64 = dados.Length;
                await ctx.Response.OutputStream.WriteAsync(dados, 0, dados.Length);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

// Pasta temporaria apagada no fim do teste.
internal sealed class PastaTeste : IDisposable
{
    public string Caminho { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "taldara-" + Guid.NewGuid().ToString("N"))).FullName;

    public string this[string nome] => Path.Combine(Caminho, nome);

    /// <summary>
    /// Deletes recursively, including any files the test created.
    /// </summary>
    public void Dispose() => Directory.Delete(Caminho, true);
}

// Guarda cada relatorio de progresso, na hora, sem passar pela janela.
internal sealed class Relatorios : IProgress<ProgressoAtualizacao>
{
    public List<ProgressoAtualizacao> Lista { get; } = [];
    /// <summary>
    /// Locked because reports can arrive from other threads.
    /// </summary>
    public void Report(ProgressoAtualizacao valor) { lock (Lista) Lista.Add(valor); }
}
