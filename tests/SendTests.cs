using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using BerlogaServer;
using Xunit;

namespace BerlogaClient.Tests
{
    public class SendTests : IDisposable
    {
        private readonly string _data = Path.Combine(Path.GetTempPath(), "berloga-send-" + Guid.NewGuid().ToString("N"));
        private readonly StandInServer _server;

        public SendTests()
        {
            // Port 0 lets the OS choose a free port, which is released for the server to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new StandInServer(port, _data, "tok-7");
            // Added beside the always-present "Общая волна", so the send window lists two rooms
            // plus storage.
            Directory.CreateDirectory(Path.Combine(_data, "rooms", "Штаб"));
            _server.Start();
            Environment.SetEnvironmentVariable("BERLOGA_SERVER", "http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            // The variable is cleared first so later tests do not reach a stopped server.
            Environment.SetEnvironmentVariable("BERLOGA_SERVER", null);
            _server.Stop();
            Directory.Delete(_data, true);
        }

        private static void Pump(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                // DoEvents runs the form's queued UI callbacks on this thread. Without it the
                // awaited condition would never change.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static void SendTo(string file, Func<ComboBox, int> pick)
        {
            var form = new SendToBerlogaForm(file);
            form.Show();
            ComboBox dest = form.Controls.OfType<ComboBox>().Single();
            // Wait for the destination list to load: two chat rooms and the storage root.
            Pump(() => dest.Items.Count == 3);
            Assert.Equal(new object[] { "📡 Общая волна (Чат)", "💬 Чат: Штаб", "💾 Архив 100 ГБ (Корень)" }, dest.Items.Cast<object>());
            dest.SelectedIndex = pick(dest);
            // The form closes itself after the upload, so waiting for IsDisposed waits for the
            // send to finish.
            form.Controls.OfType<Button>().Single().PerformClick();
            Pump(() => form.IsDisposed);
        }

        [Fact]
        public void FileArrivesInChosenRoomAndInStorage()
        {
            string file = Path.Combine(_data, "отчёт.bin");
            // 300000 bytes with a fixed seed give a large, repeatable binary payload, which checks
            // that the whole body arrives intact.
            byte[] bytes = new byte[300000];
            new Random(5).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            using (new SavedToken("tok-7"))
            {
                // Index 1 is "Чат: Штаб", so the file must appear in that room's folder.
                SendTo(file, dest => 1);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_data, "rooms", "Штаб", "отчёт.bin")));
                // The last item is the storage root, so the file lands directly in storage.
                SendTo(file, dest => dest.Items.Count - 1);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_data, "storage", "отчёт.bin")));
            }
        }

        [Fact]
        public void WithoutSavedTokenSendWindowAsksToLogIn()
        {
            File.WriteAllText(Path.Combine(_data, "a.txt"), "a");
            // With no token file, the send window shows a log-in hint before it makes any request.
            using (new SavedToken(null))
            using (var form = new SendToBerlogaForm(Path.Combine(_data, "a.txt")))
            {
                form.Show();
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Нет токена входа — сначала открой BEERлога КПК");
            }
        }
    }
}
