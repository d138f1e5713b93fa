/*
 * Watches a folder tree and, for each file created in it, picks the rule whose group name equals
 * the file's immediate parent folder. It then shows, opens or prints the document and logs the
 * outcome as a line in the window's list. The constructor loads the settings, creates the root and
 * one subfolder per rule, and starts the watcher, whose Created event runs processarDocumento on
 * the window's thread. processarDocumento calls imprimir for the print case, and a printed file is
 * deleted only after printing returns without an exception.
 */
using DevExpress.Pdf;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ImpressaoDocumentos
{
    /// <summary>
    /// Main window: hands each new document under the monitored root to its folder's rule.
    /// </summary>
    public class TryImpressoes : Form
    {
        /// <summary>
        /// Stays null when the settings file is missing; monitor then also stays null and no event
        /// ever reaches processarDocumento.
        /// </summary>
        public Configuracoes configuracoes;
        public ListBox lstDocumentos = new ListBox();
        public FileSystemWatcher monitor;

        public TryImpressoes()
        {
            this.Text = "Impressão de Documentos";
            lstDocumentos.Dock = DockStyle.Fill;
            this.Controls.Add(lstDocumentos);
            // Without the settings file nothing is monitored, but the window still opens.
            if (!File.Exists(Application.StartupPath + @"\Configuracoes.json"))
            {
                MessageBox.Show("Arquivo Configuracoes.json não encontrado, nenhuma pasta será monitorada", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            configuracoes = JsonConvert.DeserializeObject<Configuracoes>(File.ReadAllText(Application.StartupPath + @"\Configuracoes.json"));
            // A relative root lies under the program's folder.
            string raiz = Path.Combine(Application.StartupPath, configuracoes.caminhoRaizMonitoramento);
            // An absolute caminhoRaizMonitoramento replaces the program folder in Path.Combine, as
            // the tests' temp root does; CreateDirectory leaves existing folders and their files
            // alone.
            Directory.CreateDirectory(raiz);
            // Each rule gets a subfolder named after it, because processarDocumento matches a rule
            // by the parent folder's name.
            foreach (var regra in configuracoes.regras)
                Directory.CreateDirectory(Path.Combine(raiz, regra.nomeGrupoProduto));
            monitor = new FileSystemWatcher(raiz);
            // Needed because documents land in the rule subfolders, not in the root itself.
            monitor.IncludeSubdirectories = true;
            // Raises Created on the window's thread, so the handler may add to lstDocumentos and
            // open dialogs.
            monitor.SynchronizingObject = this;
            monitor.Created += (s, e) => processarDocumento(e.FullPath);
            // Set last so no event fires before the handler is attached.
            monitor.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A document with no rule, or of another kind, stays where it is.
        /// </summary>
        public async void processarDocumento(string arquivo)
        {
            string resultado;
            try
            {
                // Only the immediate parent counts: root\Pedidos\a.pdf gives "Pedidos", while a
                // file dropped straight in the root gives the root folder's own name.
                string pasta = Path.GetFileName(Path.GetDirectoryName(arquivo));
                // Case-insensitive, so a folder "pedidos" matches rule "Pedidos"; with duplicate
                // group names the first rule wins.
                var regra = configuracoes.regras.FirstOrDefault(r => string.Equals(r.nomeGrupoProduto, pasta, StringComparison.OrdinalIgnoreCase));
                // Lowercased so "X.PDF" takes the same branches as "x.pdf".
                string extensao = Path.GetExtension(arquivo).ToLower();
                if (regra == null)
                    resultado = "nenhuma regra para a pasta " + pasta;
                else if (extensao != ".fpx" && extensao != ".pdf")
                    resultado = "tipo de documento não tratado";
                else if (extensao == ".fpx" && regra.visualizarFR == true)
                {
                    // Branches are tried in order, so an .fpx under a visualizarFR rule is never
                    // printed; the continuation resumes on the window's thread and the log line
                    // waits for the task to finish.
                    await Funcoes.ExibirDialogReportAsync(arquivo);
                    resultado = "exibido";
                }
                else if (extensao == ".pdf" && regra.abrirPDFNavegadorPadrao)
                {
                    // Opens the file with its associated program and leaves it in place.
                    Process.Start(arquivo);
                    resultado = "aberto no programa padrão";
                }
                else
                {
                    // A non-empty caminhoImpressora wins: nomeImpressora "Inexistente" with
                    // caminhoImpressora "Orcamentos" prints to "Orcamentos".
                    string impressora = string.IsNullOrEmpty(regra.caminhoImpressora) ? regra.nomeImpressora : regra.caminhoImpressora;
                    resultado = imprimir(arquivo, extensao, impressora, regra.visualizarImpressao == true)
                        ? "impresso em " + impressora
                        : "impressão cancelada";
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable document or an unknown printer, becomes the
                // logged text, and the file stays since imprimir deletes only after printing.
                resultado = ex.Message;
            }
            // Reached on every path, e.g. "14:05:09 pedido.fpx: impresso em Pedidos".
            lstDocumentos.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + Path.GetFileName(arquivo) + ": " + resultado);
        }

        /// <summary>
        /// Prints the document and deletes it. A PDF whose print dialog is cancelled stays.
        /// </summary>
        private bool imprimir(string arquivo, string extensao, string impressora, bool visualizarImpressao)
        {
            // Only the PDF branch can return false; the .fpx branch returns true once
            // PrintPrepared returns.
            if (extensao == ".fpx")
            {
                using (var relatorio = new TryReport())
                {
                    relatorio.LoadPrepared(arquivo);
                    relatorio.PrintSettings.Printer = impressora;
                    relatorio.PrintSettings.ShowDialog = visualizarImpressao;
                    relatorio.PrintPrepared();
                }
            }
            else
            {
                var configuracoesImpressora = new PrinterSettings();
                configuracoesImpressora.PrinterName = impressora;
                // The dialog edits the same PrinterSettings object, so a printer picked there is
                // the one the PDF is sent to.
                if (visualizarImpressao)
                    using (var dialogo = new PrintDialog())
                    {
                        dialogo.PrinterSettings = configuracoesImpressora;
                        if (dialogo.ShowDialog() != DialogResult.OK)
                            return false;
                    }
                using (var processador = new PdfDocumentProcessor())
                {
                    processador.LoadDocument(arquivo);
                    processador.Print(new PdfPrinterSettings(configuracoesImpressora));
                }
            }
            // Reached only after printing returned without throwing; a thrown exception leaves the
            // file for processarDocumento's catch to report.
            File.Delete(arquivo);
            return true;
        }
    }
}
