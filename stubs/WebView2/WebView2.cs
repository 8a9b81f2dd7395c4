// Stand-in for Microsoft.Web.WebView2 on machines without Windows and the Edge runtime: only the
// members Host.cs calls. It is a plain browser stand-in: Navigate fetches the page and shows its
// text, or the error when the fetch fails.
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount, object customSchemeRegistrations) { }
    }

    public class CoreWebView2Environment {
        /// <summary>
        /// Ignores every argument, unlike WebView2, which finds the runtime and sets up the user
        /// data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        /// <summary>
        /// These default to false and have no effect, unlike WebView2, where each defaults to true.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2 {
        readonly Control page;
        internal CoreWebView2(Control page) { this.page = page; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public async void Navigate(string uri) {
            try {
                using (WebClient client = new WebClient()) page.Text = await client.DownloadStringTaskAsync(uri);
            } catch (Exception ex) { page.Text = ex.Message; }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : TextBox {
        public WebView2() { Multiline = true; ReadOnly = true; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
