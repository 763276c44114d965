using System.Diagnostics;
using System.Reflection;

namespace TaldaRa.Launcher;

// Troca o proprio Launcher.exe por uma versao mais nova. Um exe em execucao nao se
// sobrescreve, mas pode ser renomeado: o atual vira .old e o novo entra no lugar.
internal static class AutoAtualizador
{
    public static void LimparAnterior(string baseDir)
    {
        try { File.Delete(Executavel(baseDir) + ".old"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* fica para a proxima */ }
    }

    /// <returns>true quando baixou e trocou o launcher; falta reiniciar.</returns>
    public static async Task<bool> TrocarSeHouverAsync(string baseDir, RemoteConfig remote,
                                                      IProgress<ProgressoAtualizacao> progresso, CancellationToken ct)
    {
        Version? atual = typeof(AutoAtualizador).Assembly.GetName().Version;
        if (string.IsNullOrWhiteSpace(remote.LauncherUrl) ||
            !Version.TryParse(remote.LauncherVersion, out Version? nova) || atual == null || nova <= atual)
            return false;

        string exe = Executavel(baseDir);
        string novo = exe + ".new";
        string texto = $"Atualizando o launcher para a versão {nova}...";
        await Rede.ArquivoAsync(remote.LauncherUrl!, novo, (feito, total) =>
            progresso.Report(new ProgressoAtualizacao(texto, feito, total,
                $"{Atualizador.Mb(feito)} de {Atualizador.Mb(total)}", 0, 0)), ct);

        string antigo = exe + ".old";
        if (File.Exists(antigo)) File.Delete(antigo);
        File.Move(exe, antigo);
        File.Move(novo, exe);
        return true;
    }

    public static void ReiniciarComNovo(string baseDir)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = Executavel(baseDir),
            WorkingDirectory = baseDir,
            UseShellExecute = false
        });
    }

    // No Mono o processo e o proprio mono: o nome do launcher vem do assembly de entrada.
    internal static string Executavel(string baseDir)
        => Path.Combine(baseDir, Path.GetFileName(Assembly.GetEntryAssembly()?.Location ?? "Launcher.exe"));
}
