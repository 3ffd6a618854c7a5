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
        // Answers every message box with the button named answer (or its only one), and keeps the captions it answered.
        private readonly Timer dialogs = new Timer { Interval = 50 };
        /// <summary>
        /// Captions are kept in the order answered, and tests compare the whole list, so an extra
        /// or missing dialog fails them.
        /// </summary>
        private readonly List<string> answered = new List<string>();
        /// <summary>
        /// A test may change this before a call, as the calibration test does with Cancel.
        /// </summary>
        private string answer = "OK";

        public AgileTPTests()
        {
            // Writes a clean white platen before AgileTP exists, so no test inherits a dark platen
            // from the one before.
            Platen(Rectangle.Empty);
            form.Controls.Add(box);
            form.Show();
            agileTP = new AgileTP(box, form);
            dialogs.Tick += (sender, e) =>
            {
                // The newest open form is taken; when that is the test form itself, the dialog !=
                // form check skips it. A Windows Forms timer still ticks while a modal dialog runs
                // its own message loop.
                Form dialog = Application.OpenForms[Application.OpenForms.Count - 1];
                foreach (Control button in dialog.Controls)
                    if (dialog != form && (button.Text == answer || dialog.Controls.Count == 1))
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
            // The scanner is one static device shared by all tests, so the capture is stopped here
            // rather than left for the next test.
            agileTP.StopCapture();
            dialogs.Dispose();
            form.Dispose();
        }

        // A white 200 x 100 platen, black in dark.
        private static void Platen(Rectangle dark)
        {
            // Each call writes a new file, so the scanner's preview thread, which reloads the
            // platen for every frame, never reads a file being rewritten.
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
            // The scanner reads this variable afresh on each frame or calibration, so the new
            // picture takes effect at once.
            Environment.SetEnvironmentVariable("TPAPI_PLATEN", file);
        }

        private static TpApiDevice Scanner()
        {
            // A capacity of one is enough; the list always holds the same static scanner that
            // AgileTP opened.
            uint size = 1;
            TpApiDevice[] devices = null;
            new TpApi().TpApi_GetDeviceList(ref size, ref devices);
            return devices[0];
        }

        // The right four, left four and thumb LEDs.
        private static TpApiDevice.eLEDState[] Leds(TpApiDevice scanner)
        {
            TpApiDevice.s_442TriLED leds = new TpApiDevice.s_442TriLED();
            scanner.GetDeviceUI(TpApiDevice.eUIType.UITYPE_BIOMETRIC_VISIO, ref leds);
            // Index 0 is the right four, so later tests read the right slap's LED as Leds(...)[0].
            return new[] { leds.right_four_progress, leds.left_four_progress, leds.thumb_progress };
        }

        // Pumps the form's messages until done holds, for 5 seconds at most.
        private static bool Until(Func<bool> done)
        {
            // done is checked once more after the loop, so a condition that came true at the
            // deadline still passes. DoEvents lets the dialog timer tick and runs whatever is
            // queued for the form.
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
            Assert.Equal(0, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            // The scanner's thread sends its first frame about 100 ms after the preview starts.
            Assert.True(Until(() => box.Image != null));
        }

        [Fact]
        public void InitialiseOpensTheScanner()
        {
            // StartCapture before InitAgileTP is expected to return 301 rather than start
            // anything.
            Assert.Equal(301, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            Preview();
            Assert.True(agileTP.m_initialized);
        }

        [Theory]
        [InlineData(SlapType.RightSlap, 0)]
        [InlineData(SlapType.LeftSlap, 1)]
        [InlineData(SlapType.Thumbs, 2)]
        public void SlapPreviewFitsTheBoxAndBlinksItsLed(int slapType, int blinking)
        {
            // A box of 100 x 300 against the 200 x 100 platen: width 100 fits, height 100 * 100 /
            // 200 = 50, centred as (300 - 50) / 2 = 125, which gives the bounds expected below.
            box.Bounds = new Rectangle(0, 0, 100, 300);
            agileTP.InitAgileTP();
            Assert.Equal(0, agileTP.StartCapture(slapType, null, box, form));
            Assert.Equal(new Rectangle(0, 125, 100, 50), box.Bounds);
            Assert.True(Until(() => box.Image != null));
            Assert.Equal(new Size(100, 50), box.Image.Size);
            // Only the LED of the chosen slap type blinks; the other two are off.
            TpApiDevice.eLEDState[] leds = Leds(Scanner());
            for (int i = 0; i < leds.Length; i++)
                Assert.Equal(i == blinking ? TpApiDevice.eLEDState.LEDSTATE_BLINK4 : TpApiDevice.eLEDState.LEDSTATE_OFF, leds[i]);
        }

        [Fact]
        public void ChosenFingersAreTheScannersMask()
        {
            // Eleven entries let finger codes 1 to 10 index directly; entry 0 is unused.
            bool[] dfcMapping = new bool[11];
            dfcMapping[(int)FingerPosition.RightIndexFinger] = dfcMapping[(int)FingerPosition.RightMiddleFinger] = true;
            dfcMapping[(int)FingerPosition.LeftThumb] = dfcMapping[(int)FingerPosition.LeftLittleFinger] = true;
            agileTP.InitAgileTP();
            // The checks before the preview are made for the type it starts: its resolution is set to 500.
            uint resolution = 1000;
            // Setting 1000 first means the 500 read back afterwards was written by StartCapture,
            // not the scanner's default of 500.
            Scanner().SetResolution(TpApiDevice.eCaptureType.CTYPE_SLAP4, resolution);
            Assert.Equal(0, agileTP.StartCapture(SlapType.RightSlap, dfcMapping, box, form));
            // One bit per chosen finger: 2 | 4 | 32 | 512 = 550.
            Assert.Equal(TpApiDevice.BIT_RINDEX | TpApiDevice.BIT_RMIDDLE | TpApiDevice.BIT_LTHUMB | TpApiDevice.BIT_LLITTLE, Scanner().DfcControl);
            Scanner().GetResolution(TpApiDevice.eCaptureType.CTYPE_SLAP4, ref resolution);
            Assert.Equal(500u, resolution);
        }

        [Fact]
        public void CaptureIsAcceptedAndHandedOn()
        {
            // The left half of the platen is black; at the 100 x 50 frame, columns 0 to 49 are
            // dark and 50 to 99 white.
            Platen(new Rectangle(0, 0, 100, 100));
            box.Bounds = new Rectangle(0, 0, 100, 300);
            int captured = 0;
            agileTP.FPCaptured += () => captured++;
            Preview();

            // A StartCapture during a preview captures it, and FPCaptured is expected once.
            Assert.Equal(0, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            Assert.True(Until(() => captured == 1));
            // One byte per pixel: 100 * 50 = 5000. Below, pixel (25, 25) is at 25 * 100 + 25 and
            // is black, while (75, 25) is white.
            Assert.Equal(100 * 50, agileTP.finishedImageBuf.Length);
            Assert.Equal(0, agileTP.finishedImageBuf[25 * 100 + 25]);
            Assert.Equal(255, agileTP.finishedImageBuf[25 * 100 + 75]);
            // The box keeps the final frame's pixels when the collector moves its buffer.
            GC.Collect();
            // About 4 MB of short-lived arrays, so collections run and may move objects before the
            // box's pixels are read.
            for (int i = 0; i < 1000; i++) GC.KeepAlive(new byte[4000]);
            Assert.Equal(Color.FromArgb(255, 255, 255), ((Bitmap)box.Image).GetPixel(75, 25));
            Assert.Equal(TpApiDevice.eLEDState.LEDSTATE_ON, Leds(Scanner())[0]);

            box.Image = null;
            // After a capture, the next StartCapture starts a new preview; captured staying 1
            // shows it did not capture again.
            Assert.Equal(0, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            Assert.True(Until(() => box.Image != null));
            Assert.Equal(1, captured);
        }
    
        /// <summary>
        /// Each row gives the state reported, whether the right LED should turn red, and the
        /// caption of the one expected dialog, or null for none.
        /// </summary>
        [Theory]
        [InlineData(TpApiDevice.eCaptureState.CSTATE_ABORTED, true, null)]
        [InlineData(TpApiDevice.eCaptureState.CSTATE_CANCELED, true, null)]
        [InlineData(TpApiDevice.eCaptureState.CSTATE_FAILED, false, "Capture Error")]
        [InlineData(TpApiDevice.eCaptureState.CSTATE_REJECTED, false, null)]
        [InlineData(TpApiDevice.eCaptureState.CSTATE_TOOFAST, false, "Capture Error")]
        public void FailedCaptureClearsTheBox(TpApiDevice.eCaptureState reported, bool red, string message)
        {
            int captured = 0;
            agileTP.FPCaptured += () => captured++;
            Preview();
            agileTP.StartCapture(SlapType.RightSlap, null, box, form);
            Assert.True(Until(() => captured == 1));

            // The callback is called directly on the test thread as the scanner would call it,
            // with no image and an empty size.
            Scanner().TP_ImgCallBk(reported, null, Size.Empty);
            Assert.True(Until(() => box.Image == null && agileTP.IsCapturedFinish));
            Assert.Equal(red ? TpApiDevice.eLEDState.LEDSTATE_RED : TpApiDevice.eLEDState.LEDSTATE_ON, Leds(Scanner())[0]);
            Assert.Equal(message == null ? new string[0] : new[] { message }, answered);

            // After any of these endings, a new preview must start.
            Assert.Equal(0, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            Assert.True(Until(() => box.Image != null));
        }

        [Fact]
        public void PadButtonsCaptureAndStopThePreview()
        {
            int captured = 0;
            agileTP.FPCaptured += () => captured++;
            Preview();
            // The centre pad acts as a capture, the bottom pad as an end to the preview with the
            // box cleared; each raises one Preview State dialog.
            Scanner().TP_ImgCallBk(TpApiDevice.eCaptureState.CSTATE_UI_PAD_CENTER, null, Size.Empty);
            Assert.True(Until(() => captured == 1));

            Assert.Equal(0, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            Scanner().TP_ImgCallBk(TpApiDevice.eCaptureState.CSTATE_UI_PAD_BOTTOM, null, Size.Empty);
            Assert.True(Until(() => agileTP.IsCapturedFinish));
            Assert.Null(box.Image);
            Assert.Equal(new[] { "Preview State", "Preview State" }, answered);
        }

        [Fact]
        public void CalibrationNeedsACleanPlaten()
        {
            agileTP.InitAgileTP();
            agileTP.CalibrationAgileTP();
            // A 20 x 20 black square in the middle of the platen makes the scanner's calibration
            // fail, as pixels under 128 are not allowed.
            Platen(new Rectangle(90, 40, 20, 20));
            agileTP.CalibrationAgileTP();
            Assert.Equal(new[] { "Calibrate Platen", "Calibrate Platen", "Calibrate Platen", "Calibration Error" }, answered);

            // The platen is clean again, but the scanner still reports not calibrated, since its
            // last calibration failed.
            Platen(Rectangle.Empty);
            answer = "Cancel";
            Assert.Equal(303, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            answer = "OK";
            Assert.Equal(303, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            Assert.Equal(0, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            // The three calls above answered three more dialogs, seven with the four from
            // calibration.
            Assert.Equal(7, answered.Count);
        }

        [Fact]
        public void StopCaptureThenInitialiseStartsOver()
        {
            Preview();
            agileTP.StopCapture();
            // One DoEvents runs what StopCapture left queued before the second initialisation.
            Application.DoEvents();
            Preview();
        }

        [Fact]
        public void ShutDownClosesTheScanner()
        {
            agileTP.InitAgileTP();
            TpApiDevice scanner = Scanner();
            agileTP.UnInitAgileTP();
            // Shutting down ends the API, which the scanner reports as disconnected; StartCapture
            // then returns 305 and the right LED is red.
            Assert.False(scanner.DeviceConnected());
            Assert.Equal(305, agileTP.StartCapture(SlapType.RightSlap, null, box, form));
            Assert.Equal(TpApiDevice.eLEDState.LEDSTATE_RED, Leds(scanner)[0]);
        }

        [Fact]
        public void OpenDeviceAttachesTheCallbackAgain()
        {
            agileTP.InitAgileTP();
            // With the callback cleared, the scanner's frames reach no one, so the preview below
            // draws only if OpenDevice attaches it again.
            Scanner().TP_ImgCallBk = null;
            agileTP.OpenDevice();
            Preview();

            agileTP.UnInitAgileTP();
            // Once the API is ended the scanner refuses to open, and one Open Error dialog is
            // expected.
            agileTP.OpenDevice();
            Assert.Equal(new[] { "Open Error" }, answered);
        }
    }
}
