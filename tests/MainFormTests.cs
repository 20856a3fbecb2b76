using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace BerlogaClient.Tests
{
    public class MainFormTests
    {
        private static void WithMainWindow(System.Action<MainForm, WebView2> test)
        {
            using (var form = new MainForm())
            {
                form.Show();
                test(form, form.Controls.OfType<WebView2>().Single());
            }
        }

        [Fact]
        public void AuthMessageFromWebClientIsSavedForSendWindow()
        {
            using (new SavedToken(null))
            {
                WithMainWindow((form, web) => web.DeliverWebMessage("{\"type\":\"auth\",\"token\":\"tok-42\"}"));
                Assert.Equal("tok-42", PcAgentBridge.ReadSavedAuthToken());
            }
        }
    }
}
