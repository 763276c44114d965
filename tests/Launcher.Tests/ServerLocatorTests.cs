/*
 * Tests how ServerLocator resolves the remote configuration. A successful fetch is saved in a
 * folder and reused once the server is gone. A failed fetch with no saved copy throws with the
 * reason. Host names are turned into numeric addresses. Each test uses a fresh temp folder and a
 * local HTTP server from the test helpers.
 */
using System.Text;

namespace TaldaRa.Launcher.Tests;

public class ServerLocatorTests
{
    [Fact]
    public async Task A_resposta_e_salva_e_usada_quando_o_servidor_cai()
    {
        using var pasta = new PastaTeste();
        var local = new LocalConfig { TimeoutSeconds = 5 };
        // The server only lives inside this block, so the second ResolveAsync below runs after its
        // listener is closed.
        using (var servidor = new ServidorTeste())
        {
            servidor.Arquivos["config.json"] = Encoding.UTF8.GetBytes(
                """{ "ip": "localhost", "port": 44405, "site_url": "http://127.0.0.1/", "is_maintenance": true }""");
            local.RemoteConfigUrl = servidor.Url + "config.json";

            (RemoteConfig online, bool daCopia) = await ServerLocator.ResolveAsync(local, pasta.Caminho, default);
            // False means the config came from the network and not from the saved copy.
            Assert.False(daCopia);
            Assert.Equal(("localhost", 44405, "http://127.0.0.1/", true),
                         (online.Ip, online.Port, online.SiteUrl, online.IsMaintenance));
        }

        (RemoteConfig salva, bool usouCopia) = await ServerLocator.ResolveAsync(local, pasta.Caminho, default);
        // True shows the copy saved by the first call in the same folder was used.
        Assert.True(usouCopia);
        Assert.Equal(44405, salva.Port);
    }

    [Fact]
    public async Task Sem_resposta_e_sem_copia_falha_com_o_motivo()
    {
        using var pasta = new PastaTeste();
        using var servidor = new ServidorTeste();
        // Arquivos is left empty, so the server answers 404 for config.json, and the fresh folder
        // holds no saved copy.
        var local = new LocalConfig { RemoteConfigUrl = servidor.Url + "config.json", TimeoutSeconds = 5 };

        var erro = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ServerLocator.ResolveAsync(local, pasta.Caminho, default));
        Assert.Contains("não há configuração salva", erro.Message);
        Assert.Contains("404", erro.Message);
    }

    [Fact]
    public async Task Nome_vira_numero_e_numero_passa_direto()
    {
        Assert.Equal("127.0.0.1", await ServerLocator.ToNumericIpAsync("localhost", default));
        // Surrounding spaces are trimmed and an already numeric address comes back unchanged.
        Assert.Equal("192.0.2.7", await ServerLocator.ToNumericIpAsync(" 192.0.2.7 ", default));
    }
}
