namespace TaldaRa.Launcher.Tests;

// IniFile chama o kernel32; no Linux, pelo stubs/libkernel32.so em LD_PRELOAD.
public class IniFileTests
{
    [Fact]
    public void Grava_no_lugar_acrescenta_chave_e_secao_e_mantem_o_resto()
    {
        using var pasta = new PastaTeste();
        string ini = pasta["game.ini"];
        // Sections and keys match regardless of case. "ip" in [connectserver] is rewritten in
        // place as "IP=".
        File.WriteAllText(ini, "; cliente\r\n[connectserver]\r\nip = 192.0.2.123\r\n\r\n[Option]\r\nMusic=1\r\n");

        IniFile.Write(ini, "ConnectServer", "IP", "127.0.0.1");
        IniFile.Write(ini, "ConnectServer", "Port", "44405");
        // A section that does not exist is appended at the end of the file.
        IniFile.Write(ini, "Janela", "Largura", "800");

        Assert.Equal("; cliente\r\n[connectserver]\r\nIP=127.0.0.1\r\nPort=44405\r\n\r\n[Option]\r\nMusic=1\r\n" +
                     "[Janela]\r\nLargura=800\r\n", File.ReadAllText(ini));
        Assert.Equal("127.0.0.1", IniFile.Read(ini, "CONNECTSERVER", "ip"));
    }

    [Fact]
    public void Sem_arquivo_secao_ou_chave_devolve_o_padrao()
    {
        using var pasta = new PastaTeste();
        string ini = pasta["game.ini"];
        // With no file at all, the default is returned.
        Assert.Equal("padrao", IniFile.Read(ini, "Option", "Music", "padrao"));

        File.WriteAllText(ini, "[Option]\nMusic=0\n");
        Assert.Equal("padrao", IniFile.Read(ini, "Outra", "Music", "padrao"));
        Assert.Equal("padrao", IniFile.Read(ini, "Option", "Sound", "padrao"));
        // Read returns at most 511 characters, even when the value is the 600-character default.
        Assert.Equal(new string('x', 511), IniFile.Read(ini, "Option", "Longo", new string('x', 600)));
    }
}
