// Stand-in for Microsoft.Web.WebView2 (the WinForms control and its Core event args). The real
// control needs the Edge engine, which exists only on Windows. This one shows the address it was
// pointed at and plays the web page's part: every line read from standard input is delivered as
// a web message, on the UI thread, and a test can deliver one with DeliverWebMessage.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; private set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static WebView2 _current;
        private static Thread _stdinReader;
        private readonly Label _address = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        private Uri _source;

        public WebView2() { Controls.Add(_address); }

        public event EventHandler<Core.CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Uri Source
        {
            get { return _source; }
            set { _source = value; _address.Text = value == null ? "" : value.ToString(); }
        }

        public void DeliverWebMessage(string json)
        {
            if (InvokeRequired) { BeginInvoke((Action)(() => DeliverWebMessage(json))); return; }
            var handler = WebMessageReceived;
            if (handler != null) handler(this, new Core.CoreWebView2WebMessageReceivedEventArgs(json));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _current = this;
            if (_stdinReader != null) return;
            _stdinReader = new Thread(ReadStandardInput) { IsBackground = true };
            _stdinReader.Start();
        }

        private static void ReadStandardInput()
        {
            using (var reader = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    WebView2 target = _current;
                    if (line.Trim().Length > 0 && target != null && !target.IsDisposed) target.DeliverWebMessage(line);
                }
            }
        }
    }
}
