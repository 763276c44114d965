/*
 * Checks that SettingsForm reads game.ini and, on Salvar, writes back the existing keys unchanged
 * while appending the missing WindowMode=0 and Sound=1 defaults.
 */
namespace TaldaRa.Launcher.Tests;

public class SettingsFormTests
{
    [Fact]
    public void Le_as_opcoes_com_padrao_e_grava_de_volta()
    {
        using var pasta = new PastaTeste();
        string ini = pasta["game.ini"];
        File.WriteAllText(ini, "[ConnectServer]\nIP=127.0.0.1\n[Option]\nResolution=1024x768\nMusic=0\n");

        using (var dialogo = new SettingsForm(ini)) dialogo.Salvar();

        Assert.Equal("[ConnectServer]\nIP=127.0.0.1\n[Option]\nResolution=1024x768\nMusic=0\nWindowMode=0\nSound=1\n",
                     File.ReadAllText(ini));
    }
}
