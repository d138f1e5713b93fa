/*
 * Holds a list of Configuracao rules and a root path; the constructor starts regras empty, so
 * callers can add to it without a null check.
 */
using System.Collections.Generic;

namespace ImpressaoDocumentos
{
    public class Configuracoes
    {
        public List<Configuracao> regras { get; set; }
        public string caminhoRaizMonitoramento { get; set; }
        public Configuracoes()
        {
            regras = new List<Configuracao>();
        }
    }
}
