// Stand-in for Internet Explorer's WebBrowser ActiveX control (AxSHDocVw), which needs COM and
// Windows. It renders nothing: Navigate2 loads the page's text into an mshtml document stand-in.
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace AxSHDocVw
{
    public class DWebBrowserEvents2_CommandStateChangeEvent
    {
        public int command;
        public bool enable;
    }

    public delegate void DWebBrowserEvents2_CommandStateChangeEventHandler(object sender, DWebBrowserEvents2_CommandStateChangeEvent e);

    public class AxWebBrowser : Control, ISupportInitialize
    {
        private mshtml.HTMLDocumentClass document;

        public event DWebBrowserEvents2_CommandStateChangeEventHandler CommandStateChange;

        public AxHost.State OcxState { get; set; }

        public object Document { get { return document; } }

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>Loads the page at URL (a local file, or an address) into Document at once.</summary>
        public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            string url = Convert.ToString(URL);
            Uri uri;
            string html;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile)
                using (System.Net.WebClient client = new System.Net.WebClient()) html = client.DownloadString(uri);
            else
                html = File.ReadAllText(uri != null ? uri.LocalPath : url);
            document = new mshtml.HTMLDocumentClass(html);
        }
    }
}
