/*
 * Shows a saved, already prepared report file in a maximized window on a dedicated UI thread and
 * deletes the file once that window closes. Awaiting the call ends only after the window is gone,
 * and if the file cannot be loaded the error reaches the caller through the await. Each call
 * builds its own form and report and disposes both.
 */
using DevExpress.Utils;
using DevExpress.Utils.Extensions;
using FastReport.Preview;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;

namespace ImpressaoDocumentos
{
    public static class Funcoes
    {
        public async static Task ExibirDialogReportAsync(string fileLocation)
        {
            await Task.Run(() =>
            {
                // WinForms windows need an STA thread with their own message loop. Task.Run keeps
                // the awaiting caller free while Join holds the pool thread until the window
                // closes.
                // A report that cannot be loaded is thrown to the caller; its file stays.
                Exception erro = null;
                // The error is carried out through a captured variable because an unhandled
                // exception on a raw Thread would end the process instead of reaching Join.
                var thread = new Thread(() =>
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    PreviewControl pvRelatorio = new FastReport.Preview.PreviewControl();
                    Form tempForm = new Form();
                    FastReport.Report relatorio = new FastReport.Report();
                    tempForm.Text = "Relatório";
                    tempForm.StartPosition = FormStartPosition.CenterScreen;
                    tempForm.MaximizeBox = true;
                    tempForm.WindowState = FormWindowState.Maximized;
                    tempForm.AddControl(pvRelatorio);
                    // Assigning Preview makes the report display its pages in this control, which
                    // then fills the form.
                    relatorio.Preview = pvRelatorio;
                    pvRelatorio.Parent = tempForm;
                    try { relatorio.LoadPrepared(fileLocation); }
                    catch (Exception ex) { erro = ex; tempForm.Dispose(); relatorio.Dispose(); return; }
                    relatorio.Preview.Parent = tempForm;
                    relatorio.Preview.Dock = DockStyle.Fill;
                    // The report is shown only once the form is visible, so ShowPrepared gets a
                    // live owner window.
                    tempForm.Shown += (s, e) =>
                    {
                        tempForm.BringToFront();
                        relatorio.ShowPrepared(false, tempForm);
                    };

                    // Run blocks this thread until the form closes; only then is the report
                    // released.
                    Application.Run(tempForm);
                    relatorio.Dispose();
                });
                thread.SetApartmentState( ApartmentState.STA);
                thread.Start();
                thread.Join();
                if (erro != null) throw erro;
            });

            // Reached only after a successful display and close, so the file is treated as
            // temporary and removed after viewing.
            if (File.Exists(fileLocation))
            {
                File.Delete(fileLocation);
            }
        }
    }
}
