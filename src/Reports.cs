/*
 * Loads a report template from the Relatorios folder beside the executable, preferring a
 * Custom-prefixed copy, and points every data connection in it at the configured database.
 * TryReport replaces all ShowPrepared overloads with one modal, maximized window that hosts a
 * preview control and closes on Escape. After that window closes, the report disposes itself, so
 * each display needs a freshly built Relatorio. The locale and taskbar settings touched here are
 * static and apply to every report in the process.
 */
using DevExpress.Pdf;
using System.Windows.Forms;

using System.IO;

using System;
using System.Linq;
using FastReport;
using FastReport.Preview;
using System.Configuration;

namespace ImpressaoDocumentos
{
    public class Relatorio
    {
        public EnvironmentSettings configuracoesRelatorio;
        public TryReport report;
        public string nomeArquivoRelatorioInformado;
        /// <summary>
        /// Only the plain file's existence is checked, yet the Custom copy wins when loading: for
        /// "Pedido.frx" it checks Relatorios\Pedido.frx, then loads Relatorios\CustomPedido.frx if
        /// that exists. When the plain file is missing, a message box appears and report,
        /// configuracoesRelatorio and the stored name all stay null.
        /// </summary>
        public Relatorio(string nomeArquivoRelatorio, string assuntoEmail = "", string mensagemEmail = "")
        {
            if (File.Exists(Application.StartupPath + @"\Relatorios\" + nomeArquivoRelatorio))
            {
                this.nomeArquivoRelatorioInformado = nomeArquivoRelatorio;
                if (this.configuracoesRelatorio == null)
                    this.configuracoesRelatorio = new EnvironmentSettings();
                this.configuracoesRelatorio.ReportSettings.ShowProgress = false;
                // The locale file is optional; without it FastReport keeps its built-in texts.
                if (File.Exists(Application.StartupPath + @"\Relatorios\Portuguese-brazil.frl"))
                    FastReport.Utils.Res.LoadLocale(Application.StartupPath + @"\Relatorios\Portuguese-brazil.frl");
                this.report = new TryReport();
                if (File.Exists(Application.StartupPath + @"\Relatorios\Custom" + nomeArquivoRelatorio))
                    this.report.Load(Application.StartupPath + @"\Relatorios\Custom" + nomeArquivoRelatorio);
                else
                    this.report.Load(Application.StartupPath + @"\Relatorios\" + nomeArquivoRelatorio);

                // Every connection saved in the template is overridden with the cnBancoDados entry
                // from the application config, with a command timeout of 120; if that entry is
                // absent the indexer returns null and this line throws.
                for (int i = 0; i <= this.report.Dictionary.Connections.Count - 1; i++)
                {
                    this.report.Dictionary.Connections[i].ConnectionString = ConfigurationManager.ConnectionStrings["cnBancoDados"].ConnectionString;
                    this.report.Dictionary.Connections[i].CommandTimeout = 120;
                }

               
                FastReport.Utils.Config.PreviewSettings.ShowInTaskbar = true;
                this.report.EmailSettings.Subject = assuntoEmail;
                this.report.EmailSettings.Message = mensagemEmail;
              
            }
            else
            {
                MessageBox.Show("Arquivo de relatório informado não existe, entre em contato com o suporte", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        public Relatorio()
        {
            this.report = new TryReport();
        }
        /// <summary>
        /// Repeats the constructor's loading and connection setup using the stored name, so it
        /// depends on the named constructor having set nomeArquivoRelatorioInformado.
        /// </summary>
        public void carregarArquivo()
        {
            if (File.Exists(Application.StartupPath + @"\Relatorios\Custom" + this.nomeArquivoRelatorioInformado))
                this.report.Load(Application.StartupPath + @"\Relatorios\Custom" + this.nomeArquivoRelatorioInformado);
            else
                this.report.Load(Application.StartupPath + @"\Relatorios\" + this.nomeArquivoRelatorioInformado);
            for (int i = 0; i <= report.Dictionary.Connections.Count - 1; i++)
            {
                this.report.Dictionary.Connections[i].ConnectionString = ConfigurationManager.ConnectionStrings["cnBancoDados"].ConnectionString;
                this.report.Dictionary.Connections[i].CommandTimeout = 120;
            }
        }
    }
    public class TryPreviewControl : PreviewControl
    {
        public TryPreviewControl(): base()
        {

        }

    }
    public class TryReport : FastReport.Report
    {
        
        public TryReport()
            : base()
        {
            
        }
        /// <summary>
        /// These overloads discard their arguments and run the parameterless version, so a caller
        /// asking for a non-modal window or a specific owner still gets a modal dialog.
        /// </summary>
        public void ShowPrepared(bool modal, Form owner)
        {
            this.ShowPrepared();
        }
        public new void ShowPrepared(Form mdiParent)
        {
            this.ShowPrepared();
        }
        public new void ShowPrepared(bool modal)
        {
            this.ShowPrepared();
        }
        /// <summary>
        /// Prepare runs the report against its data before Show puts the pages into the control;
        /// ShowDialog then blocks until the user closes the window. Afterwards the handlers are
        /// detached, the control and form disposed, and finally this report itself disposed.
        /// </summary>
        public new void ShowPrepared()
        {
            Form tela = new Form();
            tela.Width = 500;
            tela.Height = 500;
            tela.FormClosing += Tela_FormClosing;
            tela.MaximizeBox = true;
            tela.FormClosed += Tela_FormClosed;
            tela.KeyPreview = true;
            tela.MinimizeBox = false;
            tela.ControlBox = true;
            tela.WindowState = FormWindowState.Maximized;
            tela.StartPosition = FormStartPosition.CenterParent;
            tela.BringToFront();
            tela.KeyDown += Tela_KeyDown;
            PreviewControl pvRelatorio = new PreviewControl();
            pvRelatorio.Dock = DockStyle.Fill;
            this.Report.Preview = pvRelatorio;
            pvRelatorio.Name = "pvRelatorio";
            pvRelatorio.Enter += Preview_Enter;
            pvRelatorio.PreviewKeyDown += Preview_PreviewKeyDown;
            pvRelatorio.Parent = tela;
            this.Report.Prepare();
            tela.Controls.Add(pvRelatorio);
            this.Report.Show(tela);
            pvRelatorio.BringToFront();
            // Attached after Show but before ShowDialog, so it still fires on the window's first
            // display.
            tela.Shown += Tela_Shown;
            tela.ShowDialog();
            pvRelatorio.Enter -= Preview_Enter;
            pvRelatorio.PreviewKeyDown -= Preview_PreviewKeyDown;
            pvRelatorio.Dispose();
            tela.Shown -= Tela_Shown;
            tela.KeyDown -= Tela_KeyDown;
            tela.FormClosed -= Tela_FormClosed;
            tela.Dispose();
          
            this.Dispose();
            GC.Collect();
        }

        private void Tela_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        private void Tela_FormClosed(object sender, FormClosedEventArgs e)
        {
           
        }

        /// <summary>
        /// Finds the preview through the Name given in ShowPrepared, searching nested controls; a
        /// different name would leave focus unset.
        /// </summary>
        private void Tela_Shown(object sender, EventArgs e)
        {
            var tela = sender as Form;
            var pvRelatorio = tela.Controls.Find("pvRelatorio", true).FirstOrDefault();
            if(pvRelatorio != null)
            {
                tela.ActiveControl = pvRelatorio;
                pvRelatorio.BringToFront();
                pvRelatorio.Focus();
            }
        }

        private void Preview_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {

        }

        private void Preview_Enter(object sender, EventArgs e)
        {
            (sender as PreviewControl).Focus();
            (sender as PreviewControl).BringToFront();
        }

        /// <summary>
        /// KeyPreview on the form lets Escape arrive here even while the preview control holds
        /// focus.
        /// </summary>
        private void Tela_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Escape)
                (sender as Form).Close();
        }
    }
}
