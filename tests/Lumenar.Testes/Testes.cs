/*
 * xUnit tests that run the game window against the stub browser and check where the server address
 * comes from. Each window test writes a loopback address to servidor.txt, opens JanelaJogo on its
 * own message loop, and checks it through timed steps. A local HttpListener on a free port serves
 * the game page. Tests that start no listener see the offline page instead.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class Testes
{
    // O servidor de teste só tem a página /jogar/.
    const string Jogo = "<p>Mesa do jogo</p><button onclick=\"open('http://localhost/loja')\">Loja</button>";
    /// <summary>
    /// Endereco is expected to read this file. Every Janela call overwrites it, and the first test
    /// deletes it.
    /// </summary>
    static readonly string Arq = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servidor.txt");

    [Fact]
    public void EnderecoVemDoServidorTxtOuDoPadrao()
    {
        // Surrounding spaces and the newline must be trimmed. A value without the http scheme, or
        // a missing file, must give the default.
        File.WriteAllText(Arq, " http://jogo.exemplo:8080 \n");
        Assert.Equal("http://jogo.exemplo:8080", Programa.Endereco());
        File.WriteAllText(Arq, "jogo.exemplo:8080");
        Assert.Equal("http://localhost:3000", Programa.Endereco());
        File.Delete(Arq);
        Assert.Equal("http://localhost:3000", Programa.Endereco());
    }

    [Fact]
    public void InicioExtraiECarregaOLoaderNativo()
    {
        // The DLL is deleted first, so the assert proves the call itself extracts it.
        string dll = Path.Combine(Programa.DirLocal, "bin", "x64", "WebView2Loader.dll");
        if (File.Exists(dll)) File.Delete(dll);
        typeof(Programa).GetMethod("CarregarLoaderNativo", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        Assert.True(File.Exists(dll));
    }

    [Fact]
    public void JanelaAbreOJogo()
    {
        Assert.True(Janela(Servidor(Porta()), w => Texto(w) == "Mesa do jogo"));
    }

    [Fact]
    public void SemServidorMostraAPaginaOfflineETentarDeNovoVolta()
    {
        // No server exists yet, so the first load fails. The second step starts a server on the
        // same port and clicks "Tentar de novo". Servidor returns the port, which is above zero,
        // so that step is true.
        int porta = Porta();
        Assert.True(Janela(porta,
            w => Texto(w).Contains("Não consegui falar com o servidor.") && w.Controls[1].Text == "Tentar de novo",
            w => Servidor(porta) > 0 && Clicar(w),
            w => Texto(w) == "Mesa do jogo"));
    }

    [Fact]
    public void F11AlternaATelaCheia()
    {
        // The first step records the window state once any page text appears. Two F11 presses must
        // give borderless, then Sizable with that state restored.
        FormWindowState antes = 0;
        Assert.True(Janela(Porta(),
            w => { antes = w.FindForm().WindowState; return Texto(w) != ""; },
            w => F11(w) == FormBorderStyle.None,
            w => F11(w) == FormBorderStyle.Sizable && w.FindForm().WindowState == antes));
    }

    [Fact]
    public void NovaJanelaHttpETratada()
    {
        // Added after the load, this handler runs after earlier subscribers and reads the Handled
        // value they leave.
        bool tratado = false;
        Assert.True(Janela(Servidor(Porta()),
            w => Texto(w) == "Mesa do jogo",
            w => { w.CoreWebView2.NewWindowRequested += (s, e) => tratado = e.Handled; return Clicar(w); },
            w => tratado));
    }

    // Abre a JanelaJogo e cumpre os passos em ordem; falso se 20 s não bastam.
    static bool Janela(int porta, params Func<WebView2, bool>[] passos)
    {
        // Every 50 ms tick runs the steps in order while they return true. A false step is retried
        // on the next tick. After 400 ticks, about 20 s, the window closes and Application.Run
        // returns.
        File.WriteAllText(Arq, "http://127.0.0.1:" + porta);
        int feitos = 0, voltas = 0;
        var janela = new JanelaJogo();
        var relogio = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        relogio.Tick += (s, e) =>
        {
            while (feitos < passos.Length && passos[feitos]((WebView2)janela.Controls[0])) feitos++;
            if (feitos == passos.Length || ++voltas > 400) janela.Close();
        };
        Application.Run(janela);
        return feitos == passos.Length;
    }

    /// <summary>
    /// The stub adds the page text label first, so it is Controls[0].
    /// </summary>
    static string Texto(WebView2 w) { return w.Controls.Count > 0 ? w.Controls[0].Text : ""; }

    static bool Clicar(WebView2 w)
    {
        ((Button)w.Controls[1]).PerformClick();
        return true;
    }

    static FormBorderStyle F11(WebView2 w)
    {
        // 0x100 is WM_KEYDOWN. PreProcessMessage reaches the stub's ProcessCmdKey, which passes
        // F11 to the page's keydown listeners.
        Message m = Message.Create(w.Handle, 0x100, (IntPtr)Keys.F11, IntPtr.Zero);
        w.PreProcessMessage(ref m);
        return w.FindForm().FormBorderStyle;
    }

    static int Porta()
    {
        // Port 0 makes the OS pick a free port. The port is released at once so that a later
        // listener can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    static int Servidor(int porta)
    {
        var h = new HttpListener();
        h.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        h.Start();
        Task.Run(() =>
        {
            for (;;)
            {
                HttpListenerContext c = h.GetContext();
                // Any path other than /jogar/ gets an empty body.
                c.Response.Close(Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath == "/jogar/" ? Jogo : ""), false);
            }
        });
        return porta;
    }
}
