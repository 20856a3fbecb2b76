/*
 * Checks how VoiceOverlayForm renders and sizes its speaker list. The test reads the form's
 * private static "_inst" instance and the text of its one RichTextBox. Because every test works on
 * that same instance, each test sets all the state it asserts on.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BerlogaClient.Tests
{
    public class OverlayTests
    {
        internal static VoiceOverlayForm Overlay
        {
            // GetValue(null) reads a static field, and the result is null until the first update
            // creates the overlay.
            get { return (VoiceOverlayForm)typeof(VoiceOverlayForm).GetField("_inst", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        internal static string Text { get { return Overlay.Controls.OfType<RichTextBox>().Single().Text; } }

        [Fact]
        public void ActiveSpeakersAreMarkedAndMuteLiveIconsReplaced()
        {
            VoiceOverlayForm.UpdateContent("Штаб", "* Анна 📺\n○ Борис 🔇📺\nВера");
            // A leading "* " marks an active speaker just as ● does. ○ and a bare name both get
            // the indent, and 📺 becomes "[LIVE]".
            Assert.Equal("[>] Штаб\n[*] Анна [LIVE]\n    Борис [MUTE][LIVE]\n    Вера\n", Text);
        }

        [Theory]
        [InlineData(0, 46)]
        [InlineData(3, 100)]
        [InlineData(20, 320)]
        public void HeightFollowsLineCountWithinClamp(int lineCount, int height)
        {
            VoiceOverlayForm.UpdateContent("Штаб", string.Concat(Enumerable.Repeat("● Иван\n", lineCount)));
            // The expected heights fit 46 plus 18 per speaker line: 3 lines give 46 + 54 = 100.
            // Twenty lines would give 406, but the expected 320 shows a cap.
            Assert.Equal(height, Overlay.Height);
        }

        [Fact]
        public void EmptyRoomOrDisabledOverlayHidesAndNextUpdateDrawsAgain()
        {
            VoiceOverlayForm.UpdateContent("Штаб", "● Иван");
            // An empty room name hides the overlay without clearing it for later updates.
            VoiceOverlayForm.UpdateContent("", "● Иван");
            Assert.False(Overlay.Visible);
            VoiceOverlayForm.UpdateContent("Штаб", "● Иван");
            Assert.True(Overlay.Visible);

            VoiceOverlayForm.SetOverlayEnabled(false);
            Assert.False(Overlay.Visible);
            // While disabled, updates keep it hidden. Re-enabling is followed by an update before
            // visibility is checked again.
            VoiceOverlayForm.UpdateContent("Штаб", "● Иван");
            Assert.False(Overlay.Visible);
            VoiceOverlayForm.SetOverlayEnabled(true);
            VoiceOverlayForm.UpdateContent("Штаб", "● Иван");
            Assert.True(Overlay.Visible);
        }
    }
}
