namespace TaldaRa.Launcher;

// O que as duas barras mostram: o total (Feito/Total) e o arquivo atual
// (ArquivoFeito/ArquivoTotal; ArquivoTotal 0 esconde a segunda barra).
internal sealed record ProgressoAtualizacao(
    string Texto, long Feito, long Total, string Detalhe, long ArquivoFeito, long ArquivoTotal);
