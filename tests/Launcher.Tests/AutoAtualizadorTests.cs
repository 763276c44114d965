using System.Text;

namespace TaldaRa.Launcher.Tests;

public class AutoAtualizadorTests
{
    [Fact]
    public async Task Versao_mais_nova_e_baixada_e_trocada_e_o_old_sai_na_proxima()
    {
        using var pasta = new PastaTeste();
        using var servidor = new ServidorTeste();
        servidor.Arquivos["Launcher.exe"] = Encoding.ASCII.GetBytes("launcher 1.0.1");
        string exe = AutoAtualizador.Executavel(pasta.Caminho);
        File.WriteAllText(exe, "launcher 1.0.0");
        var remote = new RemoteConfig { LauncherVersion = "1.0.1", LauncherUrl = servidor.Url + "Launcher.exe" };

        // The remote version 1.0.1 triggers the swap. The previous executable is kept as ".old".
        Assert.True(await AutoAtualizador.TrocarSeHouverAsync(pasta.Caminho, remote, new Relatorios(), default));

        Assert.Equal("launcher 1.0.1", File.ReadAllText(exe));
        Assert.Equal("launcher 1.0.0", File.ReadAllText(exe + ".old"));
        // LimparAnterior removes the ".old" left by the previous swap.
        AutoAtualizador.LimparAnterior(pasta.Caminho);
        Assert.False(File.Exists(exe + ".old"));
    }

    [Theory]
    [InlineData("1.0.0")]
    [InlineData("")]
    public async Task Mesma_versao_ou_nenhuma_nao_baixa_nada(string versao)
    {
        using var pasta = new PastaTeste();
        using var servidor = new ServidorTeste();
        var remote = new RemoteConfig { LauncherVersion = versao, LauncherUrl = servidor.Url + "Launcher.exe" };

        Assert.False(await AutoAtualizador.TrocarSeHouverAsync(pasta.Caminho, remote, new Relatorios(), default));
        Assert.Empty(servidor.Pedidos);
        Assert.Empty(Directory.GetFiles(pasta.Caminho));
    }
}
