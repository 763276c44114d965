using System.Text;

namespace TaldaRa.Launcher;

// Regrava o IP dentro do Game.exe (a copia original do cliente guarda o endereco do
// servidor antigo como texto ASCII). Sem isso, trocar so o game.ini nao basta: o
// launcher novo e o executavel antigo acabam apontando para lugares diferentes.
internal static class ExecutablePatcher
{
    internal sealed record Resultado(bool Alterado, int Trocas, string Detalhe);

    // Troca cada ocorrencia do(s) IP(s) antigo(s) pelo novo. O novo tem que caber no
    // espaco do antigo - substituir por texto mais COMPRIDO deixaria o resto do EXE
    // deslocado e o cliente travaria na hora de ler os strings seguintes. A sobra fica
    // preenchida com zeros (string C terminada em nulo). Faz backup de uma so vez
    // (Game.exe.original).
    public static Resultado Aplicar(string caminhoExe, IEnumerable<string> antigos, string novo)
    {
        string[] alvos = antigos
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Where(s => s != novo)
            .Distinct()
            .ToArray();

        // Empty, blank or all-equal-to-new inputs leave nothing to search, so the file is neither
        // read nor backed up.
        if (alvos.Length == 0) return new Resultado(false, 0, "nada a trocar");

        byte[] trocar = Encoding.ASCII.GetBytes(novo);

        // Any old address shorter than the new one blocks the whole patch before a single byte
        // changes, so the file is never half patched.
        string[] menores = alvos.Where(a => a.Length < novo.Length).ToArray();
        if (menores.Length > 0)
            return new Resultado(false, 0,
                $"o endereco '{novo}' ({novo.Length} caracteres) nao cabe no espaco de " +
                $"'{menores[0]}' ({menores[0].Length}). O executavel nao foi alterado.");

        byte[] dados = File.ReadAllBytes(caminhoExe);
        int trocas = 0;

        foreach (string original in alvos)
        {
            byte[] procurar = Encoding.ASCII.GetBytes(original);

            // Every old address is scanned across the whole file and all matches are rewritten;
            // with overlapping old addresses, a later search runs over bytes an earlier one
            // already changed.
            for (int i = 0; i <= dados.Length - procurar.Length; i++)
            {
                if (dados[i] != procurar[0]) continue;

                bool achou = true;
                for (int j = 1; j < procurar.Length; j++)
                    if (dados[i + j] != procurar[j]) { achou = false; break; }
                if (!achou) continue;

                for (int j = 0; j < trocar.Length; j++) dados[i + j] = trocar[j];
                for (int j = trocar.Length; j < procurar.Length; j++) dados[i + j] = 0;

                trocas++;
            }
        }

        if (trocas == 0) return new Resultado(false, 0, "nenhum endereco antigo encontrado no executavel");

        string backup = caminhoExe + ".original";
        // The backup is copied only when none exists, so it keeps the first unpatched file across
        // runs.
        if (!File.Exists(backup)) File.Copy(caminhoExe, backup);

        File.WriteAllBytes(caminhoExe, dados);
        return new Resultado(true, trocas, $"{trocas} ocorrencia(s) atualizada(s)");
    }
}
