/*
 * Plain settings record with no logic; the two nullable flags can stay unset, apart from false,
 * while abrirPDFNavegadorPadrao defaults to false.
 */
namespace ImpressaoDocumentos
{
    public class Configuracao
    {
        public string nomeImpressora { get; set; }
        public string caminhoImpressora { get; set; }
        public bool? visualizarImpressao { get; set; }
        public bool abrirPDFNavegadorPadrao { get; set; }
        public string nomeGrupoProduto { get; set; }
        public bool? visualizarFR { get; set; }
    }
}
