/*
 * End-to-end xUnit tests for the report wrapper Relatorio, TryReport's preview and the main
 * window's folder monitoring. Every window is created and driven on one background STA thread
 * through NaUi or Invoke, while the test thread writes files and polls. Esperar repeats a check
 * until it holds, Lista reads the log list, and Impressos counts completed CUPS jobs with lpstat.
 * The tests share Configuracoes.json, the Relatorios folder next to the program and a fixed temp
 * root, so parallel runs are disabled.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImpressaoDocumentos.Tests
{
    /// <summary>
    /// All windows run on one UI thread that lives as long as the run: Mono posts async
    /// continuations through the first UI thread only. tests/run makes the CUPS queues.
    /// </summary>
    public class Testes
    {
        /// <summary>
        /// Declared first so the UI thread exists before any other static field or test uses it.
        /// </summary>
        static readonly Control ui = IniciarUi();
        static readonly string relatorios = Path.Combine(Application.StartupPath, "Relatorios");
        static readonly string raiz = Path.Combine(Path.GetTempPath(), "ImpressaoDocumentosTestes");
        /// <summary>
        /// A minimal prepared report whose single page reads "Pedido 1" once its Text attributes
        /// are joined.
        /// </summary>
        const string preparado = "<preparedreport><pages><ReportPage><TextObject Text=\"Pedido 1\"/></ReportPage></pages></preparedreport>";
        /// <summary>
        /// A minimal one-page PDF with an empty page, enough for the PDF processor to load and
        /// print.
        /// </summary>
        const string pdf = "%PDF-1.1\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
            + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";

        static Control IniciarUi()
        {
            // The control is created on the new thread so its handle, and every Invoke through ui,
            // belong to that thread.
            var controle = new Control();
            var pronto = new ManualResetEvent(false);
            // STA is needed for WinForms dialogs; Application.Run without a form never returns, so
            // IsBackground lets the process exit.
            var thread = new Thread(() => { controle.CreateControl(); pronto.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until the handle exists, since Invoke on a control without a handle throws.
            pronto.WaitOne();
            return controle;
        }

        static T NaUi<T>(Func<T> acao) { return (T)ui.Invoke(acao); }

        static string Modelo(string nome, string texto, int conexoes)
        {
            Directory.CreateDirectory(relatorios);
            // Each connection element's name ends in "DataConnection" and carries the string
            // "antiga", so a passing ConexoesNoBanco shows the loader replaced it.
            File.WriteAllText(Path.Combine(relatorios, nome), "<Report><Dictionary>"
                + string.Concat(Enumerable.Repeat("<MsSqlDataConnection ConnectionString=\"antiga\"/>", conexoes))
                + "</Dictionary><ReportPage><TextObject Text=\"" + texto + "\"/></ReportPage></Report>");
            return Path.Combine(relatorios, nome);
        }

        static void ConexoesNoBanco(Relatorio relatorio, int quantidade)
        {
            // The tuple compares connection string and timeout together, so a failure shows both;
            // each must equal cnBancoDados from the config file and 120.
            Assert.Equal(quantidade, relatorio.report.Dictionary.Connections.Count);
            Assert.All(relatorio.report.Dictionary.Connections, c => Assert.Equal(
                (ConfigurationManager.ConnectionStrings["cnBancoDados"].ConnectionString, 120), (c.ConnectionString, c.CommandTimeout)));
        }

        [Fact]
        public void RelatorioPrefereCustomEApontaConexoesParaBanco()
        {
            Modelo("Pedido.frx", "padrão", 1);
            Modelo("CustomPedido.frx", "personalizado", 2);
            var relatorio = new Relatorio("Pedido.frx", "Assunto", "Mensagem");
            // Both templates exist; two connections, not one, show the Custom-prefixed template
            // was loaded.
            ConexoesNoBanco(relatorio, 2);
            Assert.Equal("Assunto", relatorio.report.EmailSettings.Subject);
            Assert.Equal("Mensagem", relatorio.report.EmailSettings.Message);
        }

        [Fact]
        public void CarregarArquivoRecarregaPelaMesmaRegra()
        {
            Modelo("Orcamento.frx", "padrão", 1);
            // Templates persist next to the program between runs, so an old CustomOrcamento.frx is
            // removed to make the first load take the plain template.
            File.Delete(Path.Combine(relatorios, "CustomOrcamento.frx"));
            var relatorio = new Relatorio("Orcamento.frx");
            ConexoesNoBanco(relatorio, 1);
            Modelo("CustomOrcamento.frx", "personalizado", 3);
            // After the custom file appears, reloading must pick it, giving three connections.
            relatorio.carregarArquivo();
            ConexoesNoBanco(relatorio, 3);
        }

        [Fact]
        public void ShowPreparedMostraFechaComEscapeEDescarta()
        {
            string texto = null;
            bool descartado = false;
            // BeginInvoke runs the block on the UI thread without blocking this one; its wait
            // handle is set only when the block returns, after the modal preview closes.
            var fechada = ui.BeginInvoke((MethodInvoker)(() =>
            {
                var relatorio = new TryReport();
                relatorio.Load(Modelo("Tela.frx", "Total do dia", 0));
                relatorio.Disposed += (s, e) => descartado = true;
                // The timer ticks inside the modal window's message loop, so it can inspect the
                // window while ShowPrepared blocks.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    var tela = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.ContainsKey("pvRelatorio"));
                    // Waits until the window is shown before reading it or sending the key.
                    if (tela == null || !tela.Visible)
                        return;
                    timer.Stop();
                    texto = tela.Controls["pvRelatorio"].Text;
                    // With no window manager, no X key event reaches the window.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tela, new object[] { new KeyEventArgs(Keys.Escape) });
                };
                timer.Start();
                relatorio.ShowPrepared();
            }));
            Assert.True(fechada.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)), "a janela não fechou com Escape");
            Assert.Equal("Total do dia", texto);
            // Closing the window is expected to dispose the report, which the Disposed handler
            // records.
            Assert.True(descartado);
        }

        static void NaJanela(Action<TryImpressoes> teste)
        {
            // Each window test starts from an empty root so leftovers from an earlier test raise
            // no events or log lines.
            if (Directory.Exists(raiz))
                Directory.Delete(raiz, true);
            var configuracoes = new Configuracoes { caminhoRaizMonitoramento = raiz };
            configuracoes.regras.Add(new Configuracao { nomeGrupoProduto = "Pedidos", nomeImpressora = "Pedidos" });
            // This rule checks that caminhoImpressora beats nomeImpressora and that visualizarFR
            // affects .fpx files only.
            configuracoes.regras.Add(new Configuracao { nomeGrupoProduto = "Orcamentos", nomeImpressora = "Inexistente", caminhoImpressora = "Orcamentos", visualizarFR = true });
            // Written where the window's constructor looks for it.
            File.WriteAllText(Path.Combine(Application.StartupPath, "Configuracoes.json"), JsonConvert.SerializeObject(configuracoes));
            // Built and shown on the UI thread so the watcher's events are marshalled there; the
            // finally block closes it even when the test fails.
            var janela = NaUi(() => { var principal = new TryImpressoes(); principal.Show(); return principal; });
            try { teste(janela); }
            finally { NaUi(() => { janela.Close(); return 0; }); }
        }

        static void Esperar(Func<bool> condicao, string mensagem)
        {
            // Up to 150 checks 200 ms apart, about 30 seconds; the final check turns a timeout
            // into a failed assertion.
            for (int i = 0; i < 150 && !condicao(); i++)
                Thread.Sleep(200);
            Assert.True(condicao(), mensagem);
        }

        static string Soltar(string pasta, string nome, string conteudo)
        {
            // With pasta "" the file lands directly in the root.
            File.WriteAllText(Path.Combine(raiz, pasta, nome), conteudo);
            return Path.Combine(raiz, pasta, nome);
        }

        static string Lista(TryImpressoes janela)
        {
            return NaUi(() => string.Join("\n", janela.lstDocumentos.Items.Cast<string>()));
        }

        static int Impressos(string fila)
        {
            var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-W completed -o " + fila) { UseShellExecute = false, RedirectStandardOutput = true });
            // Completed jobs are listed one per line beginning with the queue name and a hyphen.
            return lpstat.StandardOutput.ReadToEnd().Split('\n').Count(l => l.StartsWith(fila + "-"));
        }

        [Theory]
        [InlineData("Pedidos", "pedido.fpx", preparado)]
        [InlineData("Orcamentos", "orcamento.pdf", pdf)]
        public void DocumentoImpressoNaFilaDaRegraEApagado(string pasta, string nome, string conteudo)
        {
            // CUPS keeps completed jobs across tests, so only growth over this earlier count
            // proves a new print.
            int antes = Impressos(pasta);
            NaJanela(janela =>
            {
                var arquivo = Soltar(pasta, nome, conteudo);
                // The PDF case reaches the Orcamentos queue through caminhoImpressora, since
                // visualizarFR only diverts .fpx files.
                Esperar(() => Lista(janela).Contains(nome + ": impresso em " + pasta), Lista(janela));
                Assert.False(File.Exists(arquivo));
                Esperar(() => Impressos(pasta) > antes, "nada impresso em " + pasta);
            });
        }

        [Fact]
        public void RelatorioDeRegraVisualizarFRExibidoEApagadoAoFechar()
        {
            NaJanela(janela =>
            {
                // A truncated prepared report fails to load, is logged with whatever message
                // results, and must stay in the folder.
                var parcial = Soltar("Orcamentos", "parcial.fpx", "<preparedreport>");
                Esperar(() => Lista(janela).Contains("parcial.fpx: "), Lista(janela));
                Assert.True(File.Exists(parcial));
                var arquivo = Soltar("Orcamentos", "tela.fpx", preparado);
                Form tela = null;
                // The preview window is found by its title "Relatório".
                Esperar(() => (tela = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Relatório")) != null, "relatório não exibido");
                Assert.Equal("Pedido 1", (string)tela.Invoke((Func<string>)(() => tela.Controls[0].Text)));
                // While the window is open the document is still present.
                Assert.True(File.Exists(arquivo));
                // Closed through Invoke because the form belongs to the UI thread.
                tela.Invoke((MethodInvoker)tela.Close);
                Esperar(() => !File.Exists(arquivo), "arquivo não apagado");
                // The log line appears only after the awaited display finishes.
                Esperar(() => Lista(janela).Contains("tela.fpx: exibido"), Lista(janela));
            });
        }

        [Fact]
        public void DocumentoSemRegraFicaNaPasta()
        {
            NaJanela(janela =>
            {
                // The parent folder is the root itself, whose name matches no rule.
                var arquivo = Soltar("", "avulso.fpx", preparado);
                Esperar(() => Lista(janela).Contains("avulso.fpx: nenhuma regra"), Lista(janela));
                Assert.True(File.Exists(arquivo));
            });
        }
    }
}
