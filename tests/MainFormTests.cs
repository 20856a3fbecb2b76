/*
 * Drives MainForm the way the web page would, by sending JSON through the stub WebView2's
 * DeliverWebMessage. On the test thread that call runs the handler at once. The tests then check
 * the three effects of the messages: the saved token, the toast with its click-to-restore, and the
 * voice overlay.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace BerlogaClient.Tests
{
    public class MainFormTests
    {
        private static void WithMainWindow(System.Action<MainForm, WebView2> test)
        {
            // Not shown: with no window manager under Xvfb, a shown window's state cannot be minimised.
            using (var form = new MainForm())
            {
                // Single fails the test unless MainForm holds exactly one WebView2.
                test(form, form.Controls.OfType<WebView2>().Single());
            }
        }

        [Fact]
        public void AuthMessageFromWebClientIsSavedForSendWindow()
        {
            // SavedToken(null) deletes any existing token file, so a stale token cannot make the
            // assertion pass, and puts the file back on dispose.
            using (new SavedToken(null))
            {
                WithMainWindow((form, web) => web.DeliverWebMessage("{\"type\":\"auth\",\"token\":\"tok-42\"}"));
                Assert.Equal("tok-42", PcAgentBridge.ReadSavedAuthToken());
            }
        }

        [Fact]
        public void NotifyMessageShowsToastWhoseClickRestoresMainWindow()
        {
            WithMainWindow((form, web) =>
            {
                web.DeliverWebMessage("{\"type\":\"notify\",\"title\":\"Новое сообщение\",\"body\":\"Привет из чата\"}");
                // Last picks the newest toast, since toasts from other tests can still be open.
                ToastPopupForm toast = Application.OpenForms.OfType<ToastPopupForm>().Last();
                Label[] labels = toast.Controls[0].Controls.OfType<Label>().ToArray();
                // The toast's inner panel lists the body label before the title label.
                Assert.Equal(new[] { "Привет из чата", "Новое сообщение" }, labels.Select(l => l.Text));

                form.WindowState = FormWindowState.Minimized;
                // OnClick is protected, so reflection raises a click on the body label. The toast
                // must then close itself and run the BringForward callback, which restores the
                // minimised window.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(labels[0], new object[] { EventArgs.Empty });
                Assert.True(toast.IsDisposed);
                Assert.Equal(FormWindowState.Normal, form.WindowState);
            });
        }

        [Fact]
        public void VoiceAndOverlayMessagesDriveTheOverlay()
        {
            WithMainWindow((form, web) =>
            {
                web.DeliverWebMessage("{\"type\":\"voice\",\"room\":\"Общая волна\",\"lines\":\"● Иван\\n○ Пётр 🔇\"}");
                Assert.True(OverlayTests.Overlay.Visible);
                // ● marks a speaker with "[*]", ○ gives a four-space indent, and 🔇 becomes
                // "[MUTE]".
                Assert.Equal("[>] Общая волна\n[*] Иван\n    Пётр [MUTE]\n", OverlayTests.Text);

                web.DeliverWebMessage("{\"type\":\"overlay\",\"enabled\":false}");
                Assert.False(OverlayTests.Overlay.Visible);
                // The overlay is one static instance shared by all tests, so it is switched back
                // on to leave the next test a usable overlay.
                web.DeliverWebMessage("{\"type\":\"overlay\",\"enabled\":true}");
            });
        }
    }
}
