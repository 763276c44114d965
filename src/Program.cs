namespace TaldaRa.Launcher;

internal static class Program
{
    // --preview desenha a tela pronta e --preview-atualizando a tela no meio de uma
    // atualizacao; nenhum dos dois fala com o servidor.
    [STAThread]
    private static void Main(string[] args)
    {
        bool previewAtualizando = args.Contains("--preview-atualizando");
        bool preview = previewAtualizando || args.Contains("--preview");

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(preview, previewAtualizando));
    }
}
