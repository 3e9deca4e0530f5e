// Stand-in for Microsoft's WebView2 (Windows only): shows a page's text and buttons, runs its scripts in Jint.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string argumentos) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string pasta, string dados, CoreWebView2EnvironmentOptions opcoes)
        {
            // Only creates the user-data folder. The browser folder and options are ignored, and
            // unlike WebView2 this never throws WebView2RuntimeNotFoundException.
            Directory.CreateDirectory(dados);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled, AreDevToolsEnabled, IsStatusBarEnabled,
            AreBrowserAcceleratorKeysEnabled, IsZoomControlEnabled;
    }

    // Argumentos dos três eventos de CoreWebView2.
    public class CoreWebView2EventArgs : EventArgs
    {
        internal string mensagem;
        public string Uri;
        public bool Handled, IsSuccess;
        public string TryGetWebMessageAsString() { return mensagem; }
    }

    public class CoreWebView2
    {
        const string Documento = "var ouvintes=[];function addEventListener(t,f,c){ouvintes.push([t,f]);}" +
            "var chrome={webview:{postMessage:mensagem}};var location={set href(u){navegar(u);}};" +
            "function tecla(k){var e={key:k,preventDefault(){}};ouvintes.forEach(o=>o[0]==='keydown'&&o[1](e));}";
        Control web;
        Engine js;
        string scripts = "";

        public CoreWebView2(Control web) { this.web = web; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2EventArgs> NewWindowRequested, WebMessageReceived, NavigationCompleted;

        public Task AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            scripts += script + "\n;";
            return Task.CompletedTask;
        }

        public void Navigate(string uri)
        {
            Task.Run(() => new WebClient().DownloadString(uri)).ContinueWith(t => web.BeginInvoke(new Action(() =>
            {
                if (t.IsFaulted) NavigationCompleted?.Invoke(this, new CoreWebView2EventArgs());
                else NavigateToString(t.Result);
            })));
        }

        public void NavigateToString(string html)
        {
            // Unlike WebView2, the page's own script tags never run. Jint gets only the scripts
            // added for document creation and each button's onclick, and the page is shown as one
            // text label plus buttons.
            js = new Engine();
            js.SetValue("navegar", new Action<string>(Navigate));
            js.SetValue("mensagem", new Action<string>(s => WebMessageReceived?.Invoke(this, new CoreWebView2EventArgs { mensagem = s })));
            // Handled is never read back, so no window opens here, whereas WebView2 opens one when
            // Handled stays false.
            js.SetValue("open", new Action<string>(u => NewWindowRequested?.Invoke(this, new CoreWebView2EventArgs { Uri = u })));
            js.Execute(Documento);
            js.Execute(scripts);
            web.Controls.Clear();
            web.Controls.Add(new Label { Text = Texto(html), AutoSize = true });
            foreach (Match m in Regex.Matches(html, "(?s)<button[^>]*onclick=\"([^\"]*)\"[^>]*>(.*?)</button>"))
            {
                string acao = WebUtility.HtmlDecode(m.Groups[1].Value);
                var botao = new Button { Text = Texto(m.Groups[2].Value), AutoSize = true };
                botao.Click += (s, e) => js.Execute(acao);
                web.Controls.Add(botao);
            }
            web.Focus();
            NavigationCompleted?.Invoke(this, new CoreWebView2EventArgs { IsSuccess = true });
        }

        internal void Tecla(Keys k) { js?.Invoke("tecla", (k & Keys.KeyCode).ToString()); }

        static string Texto(string html)
        {
            html = Regex.Replace(html, @"(?is)<(head|script|style|button)\b.*?</\1>", "");
            html = Regex.Replace(html, @"(?i)</?(p|div|h\d|br|li|tr)\b[^>]*>", "\n");
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")), @"\s*\n\s*", "\n").Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : FlowLayoutPanel
    {
        public WebView2()
        {
            FlowDirection = FlowDirection.TopDown;
            ForeColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment amb)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys k)
        {
            CoreWebView2?.Tecla(k);
            return base.ProcessCmdKey(ref msg, k);
        }
    }
}
