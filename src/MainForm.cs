using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace BerlogaClient
{
    // Основное окно «BEERлога КПК»: веб-клиент сервера в WebView2. Его web-сообщения
    // (вход, уведомления, голосовой оверлей) уходят в PcAgentBridge.
    public class MainForm : Form
    {
        public MainForm()
        {
            Text = "BEERлога КПК";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Size = new Size(1100, 750);
            StartPosition = FormStartPosition.CenterScreen;

            var web = new WebView2 { Dock = DockStyle.Fill, Source = new Uri(SendToBerlogaForm.ServerBase) };
            web.WebMessageReceived += (s, e) => PcAgentBridge.HandleWebMessage(this, e.WebMessageAsJson);
            Controls.Add(web);
        }
    }
}
