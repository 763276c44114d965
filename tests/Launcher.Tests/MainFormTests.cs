using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace TaldaRa.Launcher.Tests;

public class MainFormTests
{
    [Fact]
    public async Task Manutencao_trava_o_botao_de_jogar_mesmo_sem_site()
    {
        // O MainForm le o launcher.json da pasta do executavel, como o jogador o deixa.
        string launcherJson = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        string original = File.ReadAllText(launcherJson);
        using var servidor = new ServidorTeste();
        servidor.Arquivos["config.json"] = Encoding.UTF8.GetBytes(
            """{ "ip": "localhost", "port": 44405, "is_maintenance": true, "message": "Voltamos logo." }""");
        try
        {
            // Sem o contexto da janela (nao ha laco de mensagens no teste), os awaits seguem no pool.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            File.WriteAllText(launcherJson, $$"""{ "remote_config_url": "{{servidor.Url}}config.json" }""");
            using var form = new MainForm();

            await (Task)typeof(MainForm).GetMethod("InitializeAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(form, null)!;

            Assert.False(form.Controls.OfType<ThemedButton>().Single(b => b.Kind == ButtonKind.Primary).Enabled);
            Assert.Equal("Voltamos logo.", form.Controls.OfType<Label>().First().Text);
        }
        finally
        {
            File.WriteAllText(launcherJson, original);
            File.Delete(Path.Combine(AppContext.BaseDirectory, ServerLocator.CopiaSalva));
        }
    }
}
