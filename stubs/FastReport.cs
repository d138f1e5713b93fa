// Stand-in for FastReport .NET, the WinForms report engine, which no package registry here serves.
// It holds only the members that ImpressaoDocumentos calls and is no report engine: it runs no
// query and lays out nothing. A template's or prepared report's pages are the Text attributes of
// the objects on each ReportPage, one line each; they are shown and printed as plain text.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using FastReport.Preview;
using FastReport.Utils;

namespace FastReport
{
    public class Base : Component
    {
        /// <summary>
        /// Real FastReport returns the report that owns any object; this stub gives null for every
        /// object that is not itself a Report.
        /// </summary>
        public Report Report { get { return this as Report; } }
    }

    public class Report : Base
    {
        List<string> paginasModelo = new List<string>();
        List<string> paginasPreparadas = new List<string>();

        public PreviewControl Preview { get; set; }
        public Dictionary Dictionary { get; } = new Dictionary();
        public EmailSettings EmailSettings { get; } = new EmailSettings();
        public PrintSettings PrintSettings { get; } = new PrintSettings();

        public void Load(string arquivo)
        {
            var modelo = XDocument.Load(arquivo);
            Dictionary.Connections.Clear();
            foreach (var conexao in modelo.Descendants("Dictionary").Descendants()
                         .Where(e => e.Name.LocalName.EndsWith("DataConnection")))
                Dictionary.Connections.Add(new DataConnection { ConnectionString = (string)conexao.Attribute("ConnectionString") });
            paginasModelo = Paginas(modelo);
        }

        public void LoadPrepared(string arquivo)
        {
            paginasPreparadas = Paginas(XDocument.Load(arquivo));
        }

        static List<string> Paginas(XDocument documento)
        {
            return documento.Descendants("ReportPage")
                .Select(p => string.Join("\r\n", p.Descendants().Select(e => (string)e.Attribute("Text")).Where(t => t != null)))
                .ToList();
        }

        public bool Prepare()
        {
            // Real Prepare runs the report engine over the template and its data; this stub reuses
            // the template's page texts unchanged, sharing the same list, and always returns true.
            paginasPreparadas = paginasModelo;
            return true;
        }

        public void Show(Form owner) { ShowPrepared(true, owner); }
        public void ShowPrepared() { ShowPrepared(true, null); }
        public void ShowPrepared(bool modal) { ShowPrepared(modal, null); }
        public void ShowPrepared(Form mdiParent) { ShowPrepared(true, mdiParent); }

        public void ShowPrepared(bool modal, Form owner)
        {
            var texto = string.Join("\r\n\r\n", paginasPreparadas);
            if (Preview != null)
            {
                Preview.Text = texto;
                return;
            }
            var janela = new Form { Text = "Relatório", ShowInTaskbar = Config.PreviewSettings.ShowInTaskbar };
            janela.Controls.Add(new PreviewControl { Text = texto, Dock = DockStyle.Fill });
            if (modal)
                janela.ShowDialog(owner);
            else
                janela.Show(owner);
        }

        public void PrintPrepared()
        {
            var documento = new PrintDocument();
            if (!string.IsNullOrEmpty(PrintSettings.Printer))
                documento.PrinterSettings.PrinterName = PrintSettings.Printer;
            if (PrintSettings.ShowDialog)
                using (var dialogo = new PrintDialog { Document = documento })
                    if (dialogo.ShowDialog() != DialogResult.OK)
                        return;
            int pagina = 0;
            documento.PrintPage += (s, e) =>
            {
                if (pagina < paginasPreparadas.Count)
                    e.Graphics.DrawString(paginasPreparadas[pagina], SystemFonts.DefaultFont, Brushes.Black, e.MarginBounds);
                e.HasMorePages = ++pagina < paginasPreparadas.Count;
            };
            documento.Print();
        }
    }

    public class Dictionary
    {
        public List<DataConnection> Connections { get; } = new List<DataConnection>();
    }

    public class DataConnection
    {
        public string ConnectionString { get; set; }
        public int CommandTimeout { get; set; }
    }

    public class EmailSettings
    {
        public string Subject { get; set; }
        public string Message { get; set; }
    }

    public class PrintSettings
    {
        public string Printer { get; set; }
        public bool ShowDialog { get; set; }
    }

    public class EnvironmentSettings : Component
    {
        public ReportSettings ReportSettings { get; } = new ReportSettings();
    }

    public class ReportSettings
    {
        public bool ShowProgress { get; set; }
    }
}

namespace FastReport.Preview
{
    public class PreviewControl : UserControl
    {
        readonly TextBox paginas = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };

        public PreviewControl()
        {
            Controls.Add(paginas);
        }

        public override string Text
        {
            get { return paginas.Text; }
            set { paginas.Text = value; }
        }
    }
}

namespace FastReport.Utils
{
    public static class Res
    {
        /// <summary>The stand-in's windows have no texts of their own to translate.</summary>
        public static void LoadLocale(string arquivo) { }
    }

    public static class Config
    {
        public static PreviewSettings PreviewSettings { get; } = new PreviewSettings();
    }

    public class PreviewSettings
    {
        public bool ShowInTaskbar { get; set; }
    }
}
