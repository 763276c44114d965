using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TaldaRa.Launcher;

// Descobre onde esta o servidor: baixa a config remota e guarda a ultima resposta boa
// para quando o site nao responder.
internal static class ServerLocator
{
    internal const string CopiaSalva = "remote-config.json";

    /// <returns>A config e true quando ela veio da copia salva.</returns>
    public static async Task<(RemoteConfig Config, bool DaCopia)> ResolveAsync(LocalConfig local, string baseDir, CancellationToken ct)
    {
        string copia = Path.Combine(baseDir, CopiaSalva);
        Exception falha;
        try
        {
            string json = await Rede.TextoAsync(local.RemoteConfigUrl, local.TimeoutSeconds, ct);
            RemoteConfig config = Ler(json);
            try { File.WriteAllText(copia, json); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* fica sem copia */ }
            return (config, false);
        }
        catch (Exception ex)
        {
            falha = ex;
        }

        if (File.Exists(copia))
        {
            try { return (Ler(File.ReadAllText(copia)), true); }
            catch (Exception) { /* copia estragada: segue para o erro */ }
        }

        throw new InvalidOperationException(
            $"O servidor do jogo não respondeu e não há configuração salva.\n\n{falha.Message}", falha);
    }

    private static RemoteConfig Ler(string json)
        => JsonSerializer.Deserialize<RemoteConfig>(json, LocalConfig.Json)
           ?? throw new InvalidDataException("A configuração do servidor veio vazia.");

    // O cliente so aceita numero no campo IP: um nome vira o primeiro IPv4 dele.
    public static async Task<string> ToNumericIpAsync(string host, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidDataException("O servidor não informou o endereço do jogo.");
        host = host.Trim();
        if (IPAddress.TryParse(host, out _)) return host;

        ct.ThrowIfCancellationRequested();
        IPAddress[] enderecos;
        try { enderecos = await Dns.GetHostAddressesAsync(host); }
        catch (SocketException ex)
        {
            throw new InvalidOperationException($"Não foi possível encontrar o endereço '{host}': {ex.Message}", ex);
        }

        IPAddress? v4 = enderecos.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        return v4?.ToString() ?? throw new InvalidOperationException($"O endereço '{host}' não tem IPv4.");
    }
}
