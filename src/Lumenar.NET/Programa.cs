/*
 * Starts a Windows Forms host that shows a web game in an embedded WebView2 browser. Main first
 * registers an assembly resolver that serves managed DLLs from embedded resources, then writes the
 * matching native WebView2 loader to a per-user folder and loads it, and only then opens the
 * window. JanelaJogo reads the server address from Programa.Endereco, creates the browser with its
 * data folder under DirLocal, and navigates to the game page. It swaps in a local error page when
 * navigation fails, and toggles fullscreen when the page posts an F11 message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Programa
{
    /// <summary>
    /// Per-user root shared by the native loader copy (bin\x64 or bin\x86) and the WebView2 user
    /// data folder (Dados).
    /// </summary>
    public static readonly string DirLocal = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LumenarOnline");

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr LoadLibrary(string caminho);

    [STAThread]
    static void Main()
    {
        // Must be registered before any code touches the WebView2 assemblies; otherwise they
        // cannot be found when they are not on disk.
        AppDomain.CurrentDomain.AssemblyResolve += (s, a) =>
        {
            // The resource is looked up by simple assembly name plus ".dll", so the full display
            // name, with its version and culture, is ignored.
            string nome = new AssemblyName(a.Name).Name + ".dll";
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(nome))
            {
                // Returning null lets the runtime report its normal load failure.
                if (st == null) return null;
                byte[] dados = new byte[st.Length];
                st.Read(dados, 0, dados.Length);
                return Assembly.Load(dados);
            }
        };
        // The native loader must be loaded before the window is built, and any failure here ends
        // the program after the message.
        try { CarregarLoaderNativo(); }
        catch (Exception ex)
        {
            MessageBox.Show("Falha ao preparar o Lumenar: " + ex.Message, "Lumenar",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Rodar();
    }

    /// <summary>
    /// Keeping this out of Main means JanelaJogo and its WebView2 types are compiled and resolved
    /// only when Rodar runs, which is after the resolver is in place.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Rodar() { Application.Run(new JanelaJogo()); }

    static void CarregarLoaderNativo()
    {
        string origem = Environment.Is64BitProcess ? "WebView2Loader.x64.dll" : "WebView2Loader.x86.dll";
        // The folder is split by bitness, so a 32-bit and a 64-bit process never overwrite each
        // other's copy.
        string pasta = Path.Combine(DirLocal, "bin", Environment.Is64BitProcess ? "x64" : "x86");
        Directory.CreateDirectory(pasta);
        string dest = Path.Combine(pasta, "WebView2Loader.dll");
        byte[] dados;
        using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(origem))
        {
            dados = new byte[st.Length];
            st.Read(dados, 0, dados.Length);
        }
        // The copy is rewritten only when it is missing or its size differs from the embedded one;
        // a same-size file is reused as is.
        if (!File.Exists(dest) || new FileInfo(dest).Length != dados.Length)
            File.WriteAllBytes(dest, dados);
        // Loading by full path puts the module in the process early, ahead of WebView2's own
        // search for the loader.
        if (LoadLibrary(dest) == IntPtr.Zero)
            throw new Exception("não carregou " + dest);
    }

    /// <summary>
    /// Returns the server base URL. A servidor.txt next to the executable wins over the embedded
    /// resource of the same name, and each source counts only if its trimmed text starts with
    /// "http"; otherwise the local port 3000 default is used.
    /// </summary>
    public static string Endereco()
    {
        try
        {
            string arq = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servidor.txt");
            if (File.Exists(arq))
            {
                string l = File.ReadAllText(arq).Trim();
                if (l.StartsWith("http")) return l;
            }
        }
        catch { }
        using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("servidor.txt"))
        {
            if (st != null)
            {
                string l = new StreamReader(st).ReadToEnd().Trim();
                if (l.StartsWith("http")) return l;
            }
        }
        return "http://localhost:3000";
    }
}

class JanelaJogo : Form
{
    WebView2 web;
    /// <summary>
    /// Fullscreen flag, together with the window state saved on entry so leaving fullscreen can
    /// restore it.
    /// </summary>
    bool telaCheia;
    FormWindowState estadoAntes;
    string endereco;

    public JanelaJogo()
    {
        endereco = Programa.Endereco().TrimEnd('/');
        Text = "Lumenar";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Color.Black;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1366, 800);
        WindowState = FormWindowState.Maximized;
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
        Controls.Add(web);
        Load += async (s, e) => await Iniciar();
    }

    async Task Iniciar()
    {
        try
        {
            var opcoes = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            // A null browser folder selects the installed WebView2 runtime, and profile data goes
            // to DirLocal\Dados.
            var amb = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Programa.DirLocal, "Dados"), opcoes);
            await web.EnsureCoreWebView2Async(amb);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            DialogResult r = MessageBox.Show(
                "Falta o componente \"Microsoft WebView2\" do Windows (gratuito).\nAbrir a página de download?",
                "Lumenar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r == DialogResult.Yes)
                try { Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); } catch { }
            Close();
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não consegui iniciar o jogo: " + ex.Message, "Lumenar",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        CoreWebView2 cw = web.CoreWebView2;
        var set = cw.Settings;
        set.AreDefaultContextMenusEnabled = false;
        set.AreDevToolsEnabled = false;
        set.IsStatusBarEnabled = false;
        // With browser accelerator keys off, F11 no longer reaches the browser, which is why the
        // injected script relays it.
        set.AreBrowserAcceleratorKeysEnabled = false;
        set.IsZoomControlEnabled = false;     // sem Ctrl+scroll/Ctrl+± de zoom
        cw.NewWindowRequested += (s, e) =>
        {
            // Popups never open inside the app; http(s) targets are handed to Process.Start
            // instead.
            e.Handled = true;
            if (e.Uri.StartsWith("http"))
                try { Process.Start(e.Uri); } catch { }
        };
        cw.WebMessageReceived += (s, e) =>
        {
            string msg;
            try { msg = e.TryGetWebMessageAsString(); } catch { return; }
            if (msg == "F11") AlternarTelaCheia();
        };
        await cw.AddScriptToExecuteOnDocumentCreatedAsync(
            "addEventListener('keydown',function(e){if(e.key==='F11'){e.preventDefault();try{chrome.webview.postMessage('F11');}catch(x){}}},true);");
        cw.NavigationCompleted += (s, e) =>
        {
            // On a failed navigation, the page is replaced with an inline error page whose button
            // retries the same /jogar/ URL.
            if (!e.IsSuccess)
                cw.NavigateToString(
                    "<html><body style='background:#0d0c14;color:#e6e0ff;font-family:Segoe UI;display:flex;align-items:center;justify-content:center;height:100vh;margin:0'>" +
                    "<div style='text-align:center'><h1 style='color:#f0cf74;font-family:Georgia'>Lumenar</h1>" +
                    "<p>Não consegui falar com o servidor.</p><p style='color:#8f88b8'>" + endereco + "</p>" +
                    "<button onclick=\"location.href='" + endereco + "/jogar/'\" style='padding:10px 24px;border-radius:8px;border:1px solid #f0cf74;background:#3a2c08;color:#ffe9a8;font-size:15px;cursor:pointer'>Tentar de novo</button>" +
                    "</div></body></html>");
        };
        cw.Navigate(endereco + "/jogar/");
    }

    void AlternarTelaCheia()
    {
        telaCheia = !telaCheia;
        if (telaCheia)
        {
            estadoAntes = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            // Going through Normal before Maximized makes a form that is already maximized lay
            // itself out again without borders, so it can cover the full screen.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = estadoAntes;
        }
    }
}
