using System.Security.Cryptography;
using System.Text;

namespace TaldaRa.Launcher.Tests;

public class AtualizadorTests
{
    /// <summary>
    /// Sha256 here is uppercase hex from BitConverter, which relies on the case-insensitive
    /// comparison.
    /// </summary>
    private static ArquivoManifesto Item(string caminho, string conteudo)
    {
        byte[] dados = Encoding.UTF8.GetBytes(conteudo);
        using var sha = SHA256.Create();
        return new ArquivoManifesto
        {
            Caminho = caminho,
            Tamanho = dados.Length,
            Sha256 = BitConverter.ToString(sha.ComputeHash(dados)).Replace("-", "")
        };
    }

    private static async Task<Manifesto> Publicar(ServidorTeste servidor, params (string Caminho, string Conteudo)[] arquivos)
    {
        var itens = arquivos.Select(a => Item(a.Caminho, a.Conteudo)).ToList();
        // Files are served under "patch/", next to manifest.json, so relative paths resolve there.
        foreach (var a in arquivos) servidor.Arquivos["patch/" + a.Caminho] = Encoding.UTF8.GetBytes(a.Conteudo);
        servidor.Arquivos["patch/manifest.json"] = Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(new Manifesto { Versao = "7", Arquivos = itens }, LocalConfig.Json));

        // This instance is used only to fetch the manifest, so that its Endereco is set.
        var manifesto = await new Atualizador(".", new Relatorios())
            .BaixarManifestoAsync(servidor.Url + "patch/manifest.json", 5, default);
        return manifesto!;
    }

    [Fact]
    public async Task Baixa_o_que_falta_e_o_que_mudou_e_deixa_o_resto()
    {
        using var pasta = new PastaTeste();
        using var servidor = new ServidorTeste();
        Manifesto manifesto = await Publicar(servidor,
            ("Data/Local/novo.txt", "arquivo novo"), ("item.txt", "item v2"), ("igual.txt", "sem mudanca"));
        // "item v1" and "item v2" are both 7 bytes, so only the hash shows the difference.
        File.WriteAllText(pasta["item.txt"], "item v1");
        File.WriteAllText(pasta["igual.txt"], "sem mudanca");

        var relatorios = new Relatorios();
        var atualizador = new Atualizador(pasta.Caminho, relatorios);
        var estado = new EstadoLocal();
        List<ArquivoManifesto> pendentes = atualizador.Verificar(manifesto, estado, default);
        Assert.Equal(["Data/Local/novo.txt", "item.txt"], pendentes.Select(p => p.Caminho));

        await atualizador.BaixarAsync(manifesto, pendentes, estado, default);

        Assert.Equal("arquivo novo", File.ReadAllText(pasta["Data/Local/novo.txt"]));
        Assert.Equal("item v2", File.ReadAllText(pasta["item.txt"]));
        // igual.txt matched by size and hash, so it was never requested.
        Assert.DoesNotContain("patch/igual.txt", servidor.Pedidos);
        // Three entries: igual and item are recorded by Verificar, novo is added by BaixarAsync,
        // and item is overwritten after its download.
        Assert.Equal(3, estado.Arquivos.Count);
        ProgressoAtualizacao ultimo = relatorios.Lista.Last();
        // The total is 12 bytes ("arquivo novo") plus 7 ("item v2"), giving 19. The last report is
        // item.txt's final chunk, 7 of 7.
        Assert.Equal(("Baixando item.txt", 19L, 19L, "arquivo 2 de 2  ·  0,0 MB de 0,0 MB", 7L, 7L),
            (ultimo.Texto, ultimo.Feito, ultimo.Total, ultimo.Detalhe, ultimo.ArquivoFeito, ultimo.ArquivoTotal));

        estado.Salvar(pasta.Caminho);
        // After saving and loading, the stored hashes still match, so nothing is pending.
        Assert.Empty(atualizador.Verificar(manifesto, EstadoLocal.Carregar(pasta.Caminho), default));
    }

    [Fact]
    public async Task Hash_errado_falha_e_mantem_o_arquivo_antigo()
    {
        using var pasta = new PastaTeste();
        using var servidor = new ServidorTeste();
        Manifesto manifesto = await Publicar(servidor, ("item.txt", "item v2"));
        // The served content no longer matches the published hash.
        servidor.Arquivos["patch/item.txt"] = Encoding.UTF8.GetBytes("estragado");
        File.WriteAllText(pasta["item.txt"], "item v1");

        var atualizador = new Atualizador(pasta.Caminho, new Relatorios());
        var estado = new EstadoLocal();
        var erro = await Assert.ThrowsAsync<InvalidDataException>(
            () => atualizador.BaixarAsync(manifesto, manifesto.Arquivos, estado, default));

        Assert.Contains("item.txt", erro.Message);
        Assert.Equal("item v1", File.ReadAllText(pasta["item.txt"]));
        // Only item.txt remains, because the ".parcial" file was deleted.
        Assert.Equal(["item.txt"], Directory.GetFiles(pasta.Caminho).Select(Path.GetFileName));
        Assert.Empty(estado.Arquivos);
    }

    [Fact]
    public void Arquivo_ja_conferido_so_e_lido_de_novo_quando_muda_a_data()
    {
        using var pasta = new PastaTeste();
        ArquivoManifesto item = Item("item.txt", "item v2");
        var manifesto = new Manifesto { Versao = "7", Arquivos = [item] };
        File.WriteAllText(pasta["item.txt"], "item v1");
        var info = new FileInfo(pasta["item.txt"]);
        var estado = new EstadoLocal();
        // The stored hash is the manifest's hash, but the file holds v1. Verificar trusts it while
        // size and date match.
        estado.Arquivos["item.txt"] = new ArquivoConferido(info.Length, info.LastWriteTimeUtc, item.Sha256);

        var atualizador = new Atualizador(pasta.Caminho, new Relatorios());
        Assert.Empty(atualizador.Verificar(manifesto, estado, default));

        // Changing only the date forces a rehash, which finds v1.
        File.SetLastWriteTimeUtc(info.FullName, info.LastWriteTimeUtc.AddMinutes(-5));
        Assert.Single(atualizador.Verificar(manifesto, estado, default));
    }
}
