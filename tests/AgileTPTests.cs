using FPAgileTP;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TPAPI.NetWrapper;
using Xunit;
using Timer = System.Windows.Forms.Timer;

// The scanner is one device.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FPAgileTP.Tests
{
    // Each test drives AgileTP as a program does: its form, its picture box and its public calls, on the
    // scanner stand-in, with a platen picture that the test makes.
    public class AgileTPTests : IDisposable
    {
        private readonly Form form = new Form { ClientSize = new Size(500, 400) };
        private readonly PictureBox box = new PictureBox { Bounds = new Rectangle(0, 0, 400, 300) };
        private readonly AgileTP agileTP;
        // Answers every message box with the button named answer, and keeps the captions it answered.
        private readonly Timer dialogs = new Timer { Interval = 50 };
        private readonly List<string> answered = new List<string>();
        private string answer = "OK";

        public AgileTPTests()
        {
            Platen(Rectangle.Empty);
            form.Controls.Add(box);
            form.Show();
            agileTP = new AgileTP(box, form);
            dialogs.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms[Application.OpenForms.Count - 1];
                foreach (Control button in dialog.Controls)
                    if (dialog != form && button.Text == answer)
                    {
                        answered.Add(dialog.Text);
                        ((Button)button).PerformClick();
                        return;
                    }
            };
            dialogs.Start();
        }

        public void Dispose()
        {
            agileTP.StopCapture();
            dialogs.Dispose();
            form.Dispose();
        }

        // A white 200 x 100 platen, black in dark.
        private static void Platen(Rectangle dark)
        {
            string file = Path.Combine(Path.GetTempPath(), "platen-" + Guid.NewGuid() + ".png");
            using (Bitmap platen = new Bitmap(200, 100))
            {
                using (Graphics g = Graphics.FromImage(platen))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, dark);
                }
                platen.Save(file, ImageFormat.Png);
            }
            Environment.SetEnvironmentVariable("TPAPI_PLATEN", file);
        }

        private static TpApiDevice Scanner()
        {
            uint size = 1;
            TpApiDevice[] devices = null;
            new TpApi().TpApi_GetDeviceList(ref size, ref devices);
            return devices[0];
        }

        private static TpApiDevice.s_442TriLED Leds()
        {
            TpApiDevice.s_442TriLED leds = new TpApiDevice.s_442TriLED();
            Scanner().GetDeviceUI(TpApiDevice.eUIType.UITYPE_BIOMETRIC_VISIO, ref leds);
            return leds;
        }

        // Pumps the form's messages until done holds, for 5 seconds at most.
        private static bool Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        // Initialises and starts a right slap preview, until its first frame is drawn.
        private void Preview()
        {
            agileTP.InitAgileTP();
            Assert.Equal(0, agileTP.StartCapture(C.RightSlap, null, box, form));
            Assert.True(Until(() => box.Image != null));
        }

        [Fact]
        public void CaptureIsAcceptedAndHandedOn()
        {
            Platen(new Rectangle(0, 0, 100, 100));
            int captured = 0;
            agileTP.FPCaptured += () => captured++;
            Preview();

            Assert.Equal(0, agileTP.StartCapture(C.RightSlap, null, box, form));
            Assert.True(Until(() => captured == 1));
            Assert.Equal(200 * 100, agileTP.finishedImageBuf.Length);
            Assert.Equal(0, agileTP.finishedImageBuf[50 * 200 + 50]);
            Assert.Equal(255, agileTP.finishedImageBuf[50 * 200 + 150]);
            Assert.NotNull(box.Image);
            Assert.Equal(TpApiDevice.eLEDState.LEDSTATE_ON, Leds().right_four_progress);

            box.Image = null;
            Assert.Equal(0, agileTP.StartCapture(C.RightSlap, null, box, form));
            Assert.True(Until(() => box.Image != null));
            Assert.Equal(1, captured);
        }
    }
}
