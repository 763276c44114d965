/*
 * Reads and writes single keys of a Windows INI file through the ANSI kernel32 profile functions,
 * turning each path into a full path first. Write throws an IOException with the Win32 error code
 * when the call fails, while Read gives back the stored text or the default.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TaldaRa.Launcher;

internal static class IniFile
{
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern bool WritePrivateProfileStringA(String section, String key, String value, String filePath);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern uint GetPrivateProfileStringA(String section, String key, String defaultValue, StringBuilder returnValue, uint size, String filePath);

    public static void Write(String filePath, String section, String key, String value)
    {
        // Caminho completo e canonico: nas versoes antigas do Windows a API de INI
        // nao recebe caminhos que contenham ".." ou "/" no meio.
        String full = Path.GetFullPath(filePath);
        if (!WritePrivateProfileStringA(section, key, value, full))
        {
            // This only holds the real code because the import sets SetLastError, and it must be
            // read right after the failing call.
            int erro = Marshal.GetLastWin32Error();
            throw new IOException(
                $"Nao foi possivel gravar [{section}] {key} em '{full}' (erro {erro}). " +
                "Verifique se o arquivo nao esta somente leitura e se o launcher tem permissao na pasta.");
        }
    }

    public static String Read(String filePath, String section, String key, String defaultValue = "")
    {
        String full = Path.GetFullPath(filePath);
        var sb = new StringBuilder(512);
        // The result is ignored, and a value longer than 511 characters comes back cut short,
        // since the buffer also holds the closing null.
        GetPrivateProfileStringA(section, key, defaultValue, sb, (uint)sb.Capacity, full);
        return sb.ToString();
    }
}
