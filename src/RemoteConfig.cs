namespace TaldaRa.Launcher;

// Dados de conexao que o site do jogo publica (JSON em snake_case).
internal sealed class RemoteConfig
{
    // Nome ou numero; o launcher resolve para numero antes de gravar no cliente.
    public string Ip { get; set; } = "";
    public int Port { get; set; }
    public string? SiteUrl { get; set; }
    public string? RegisterUrl { get; set; }
    public string? ManifestUrl { get; set; }
    public bool IsMaintenance { get; set; }
    public string? Message { get; set; }
    // Versao mais nova do Launcher.exe e de onde baixa-la.
    public string? LauncherVersion { get; set; }
    public string? LauncherUrl { get; set; }
}
