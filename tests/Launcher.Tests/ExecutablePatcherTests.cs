using System.Text;

namespace TaldaRa.Launcher.Tests;

public class ExecutablePatcherTests
{
    /// <summary>
    /// The text holds two NUL-terminated occurrences of the address.
    /// </summary>
    private static readonly byte[] Original = Encoding.ASCII.GetBytes("MZ..192.0.2.123\0..192.0.2.123\0fim");

    [Fact]
    public void Troca_toda_ocorrencia_com_zeros_e_guarda_o_primeiro_backup()
    {
        using var pasta = new PastaTeste();
        string exe = pasta["Game.exe"];
        File.WriteAllBytes(exe, Original);

        var resultado = ExecutablePatcher.Aplicar(exe, ["192.0.2.123", " "], "127.0.0.1");

        Assert.Equal((true, 2), (resultado.Alterado, resultado.Trocas));
        Assert.Equal("MZ..127.0.0.1\0\0\0..127.0.0.1\0\0\0fim", Encoding.ASCII.GetString(File.ReadAllBytes(exe)));

        // A second patch keeps the first backup, so ".original" still holds the unpatched bytes.
        Assert.True(ExecutablePatcher.Aplicar(exe, ["127.0.0.1"], "127.0.0.2").Alterado);
        Assert.Equal(Original, File.ReadAllBytes(exe + ".original"));
    }

    [Fact]
    public void Endereco_mais_comprido_e_recusado_sem_mexer_no_arquivo()
    {
        using var pasta = new PastaTeste();
        string exe = pasta["Game.exe"];
        File.WriteAllBytes(exe, Original);

        // A 15-character address does not fit in the 11 bytes, so it is refused with no write and
        // no backup.
        var resultado = ExecutablePatcher.Aplicar(exe, ["192.0.2.123"], "127.100.100.100");

        Assert.False(resultado.Alterado);
        Assert.StartsWith("o endereco '127.100.100.100'", resultado.Detalhe);
        Assert.Equal(Original, File.ReadAllBytes(exe));
        Assert.False(File.Exists(exe + ".original"));
    }
}
