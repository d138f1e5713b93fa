// Stand-in for DevExpress WinForms, which no package registry here serves. It holds only the
// members that ImpressaoDocumentos calls. Having no PDF renderer, it hands a PDF to CUPS
// (lp), which prints PDFs itself.
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace DevExpress.Utils.Extensions
{
    public static class ControlExtensions
    {
        public static void AddControl(this Control pai, Control controle)
        {
            pai.Controls.Add(controle);
        }
    }
}

namespace DevExpress.Pdf
{
    public class PdfPrinterSettings
    {
        public PdfPrinterSettings(PrinterSettings settings)
        {
            Settings = settings;
        }

        public PrinterSettings Settings { get; }
    }

    public class PdfDocumentProcessor : IDisposable
    {
        string arquivo;

        public void LoadDocument(string arquivo)
        {
            if (!File.ReadAllText(arquivo).StartsWith("%PDF-"))
                throw new InvalidDataException(arquivo + " não é um PDF");
            this.arquivo = arquivo;
        }

        public void Print(PdfPrinterSettings configuracoes)
        {
            var lp = Process.Start(new ProcessStartInfo("lp", "-d \"" + configuracoes.Settings.PrinterName + "\" \"" + arquivo + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            var erro = lp.StandardError.ReadToEnd();
            lp.WaitForExit();
            if (lp.ExitCode != 0)
                throw new InvalidOperationException(erro);
        }

        public void Dispose() { }
    }
}
