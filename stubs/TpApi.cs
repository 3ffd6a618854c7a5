// Stand-in for the scanner maker's .NET API and its one ten-print scanner, which are not here: only the
// members that AgileTP uses. The platen is the picture named by the environment variable TPAPI_PLATEN,
// read afresh each time the scanner looks at it; unset, it is empty and white.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace TPAPI.NetWrapper
{
    public enum TpApiError { TPAPI_OK, TPAPI_NOT_INITIALIZED, TPAPI_NOT_READY, TPAPI_PLATEN_NOT_CLEAN }

    public class TpApi
    {
        public struct s_regDevInfo { public char[] assy_model; }

        internal static bool initialized;
        // One scanner on this machine: every TpApi lists the same one.
        private static readonly TpApiDevice scanner = new TpApiDevice();

        public TpApiError TpApi_InitializeApi()
        {
            initialized = true;
            return TpApiError.TPAPI_OK;
        }

        public TpApiError TpApi_TerminateAPI()
        {
            scanner.CloseDevice();
            initialized = false;
            return TpApiError.TPAPI_OK;
        }

        // size goes in as the capacity of devices and comes back as the number listed.
        public TpApiError TpApi_GetDeviceList(ref uint size, ref TpApiDevice[] devices)
        {
            if (!initialized) return TpApiError.TPAPI_NOT_INITIALIZED;
            size = Math.Min(size, 1);
            devices = new TpApiDevice[] { scanner };
            return TpApiError.TPAPI_OK;
        }
    }

    public class TpApiDevice
    {
        public enum eCaptureType { CTYPE_ROLL1, CTYPE_SLAP1, CTYPE_SLAP4, CTYPE_FLAT3, CTYPE_SLAP4_LEFT, CTYPE_SLAP4_RIGHT, CTYPE_THUMB_BANDED, CTYPE_PALM = 19 }
        public enum eCaptureState
        {
            CSTATE_NONE, CSTATE_STARTED, CSTATE_PREVIEW, CSTATE_CAPTURED, CSTATE_FINISHED, CSTATE_ABORTED, CSTATE_CANCELED,
            CSTATE_FAILED, CSTATE_REJECTED, CSTATE_TOOFAST, CSTATE_UI_PAD_TOP, CSTATE_UI_PAD_CENTER, CSTATE_UI_PAD_BOTTOM
        }
        public enum eCapControl { CONTROL_CAPTURE, CONTROL_ACCEPT, CONTROL_ABORT }
        [Flags] public enum eCaptureMode { FORMAT_BMP1 = 1, VIDEO_MODE = 2 }
        public enum eUIType { UITYPE_BIOMETRIC_VISIO }
        public enum eLEDState { LEDSTATE_OFF, LEDSTATE_ON, LEDSTATE_BLINK4, LEDSTATE_RED }

        public struct s_442TriLED { public eLEDState left_four_progress, right_four_progress, thumb_progress; }
        // Zero-terminated bytes.
        public struct s_devInfo { public byte[] assy_make, assy_model, assy_sn, sw_version; }
        public struct s_imgQA { }

        public const uint BIT_RTHUMB = 1, BIT_RINDEX = 2, BIT_RMIDDLE = 4, BIT_RRING = 8, BIT_RLITTLE = 16,
            BIT_LTHUMB = 32, BIT_LINDEX = 64, BIT_LMIDDLE = 128, BIT_LRING = 256, BIT_LLITTLE = 512;

        public delegate int TpApi_CallBack(eCaptureState state, byte[] image, Size size);
        // The scanner reports every frame and state here.
        public TpApi_CallBack TP_ImgCallBk;

        // The fingers that the last StartPreviewDFC asked for.
        public uint DfcControl { get; private set; }

        private readonly object sync = new object();
        private bool open;
        private bool calibrated = true;
        private eCaptureState state = eCaptureState.CSTATE_NONE;   // NONE, PREVIEW or CAPTURED
        private int previews;
        private Size frameSize;
        private s_442TriLED leds;
        private readonly Dictionary<eCaptureType, uint> resolutions = new Dictionary<eCaptureType, uint>();

        public TpApi.s_regDevInfo GetRegDevInfo()
        {
            return new TpApi.s_regDevInfo { assy_model = "STAND-IN TP\0".ToCharArray() };
        }

        public TpApiError GetDeviceInfo(ref s_devInfo info)
        {
            info.assy_make = Bytes("stubs");
            info.assy_model = Bytes("STAND-IN TP");
            info.assy_sn = Bytes("0001");
            info.sw_version = Bytes("1.0");
            return TpApiError.TPAPI_OK;
        }

        private static byte[] Bytes(string text)
        {
            return System.Text.Encoding.ASCII.GetBytes(text + "\0");
        }

        public TpApiError OpenDevice()
        {
            if (!TpApi.initialized) return TpApiError.TPAPI_NOT_INITIALIZED;
            open = true;
            return TpApiError.TPAPI_OK;
        }

        public TpApiError CloseDevice()
        {
            lock (sync)
            {
                open = false;
                state = eCaptureState.CSTATE_NONE;
            }
            return TpApiError.TPAPI_OK;
        }

        public bool DeviceConnected()
        {
            return TpApi.initialized;
        }

        public TpApiError GetResolution(eCaptureType type, ref uint resolution)
        {
            resolution = resolutions.TryGetValue(type, out uint kept) ? kept : 500;
            return TpApiError.TPAPI_OK;
        }

        public TpApiError SetResolution(eCaptureType type, uint resolution)
        {
            resolutions[type] = resolution;
            return TpApiError.TPAPI_OK;
        }

        public TpApiError IsCaptureTypeSupported(eCaptureType type, ref bool supported)
        {
            supported = true;
            return TpApiError.TPAPI_OK;
        }

        public TpApiError IsCalibrationSupported(eCaptureType type, ref bool supported)
        {
            supported = type == eCaptureType.CTYPE_SLAP1 || type == eCaptureType.CTYPE_SLAP4 || type == eCaptureType.CTYPE_PALM;
            return TpApiError.TPAPI_OK;
        }

        public TpApiError IsCalibrated(eCaptureType type, ref bool isCalibrated)
        {
            isCalibrated = calibrated;
            return TpApiError.TPAPI_OK;
        }

        // The platen must be clean: no pixel darker than mid grey.
        public TpApiError CalibrateScanner(eCaptureType type)
        {
            Size size = new Size();
            GetMaxVideoSize(type, ref size);
            calibrated = Array.TrueForAll(Platen(size), pixel => pixel >= 128);
            return calibrated ? TpApiError.TPAPI_OK : TpApiError.TPAPI_PLATEN_NOT_CLEAN;
        }

        public TpApiError GetMaxVideoSize(eCaptureType type, ref Size size)
        {
            using (Image platen = LoadPlaten())
                size = platen.Size;
            return TpApiError.TPAPI_OK;
        }

        public TpApiError StartPreview(eCaptureType type, eCaptureMode mode, Size size)
        {
            return StartPreviewDFC(type, mode, 0, size);
        }

        // Until the capture ends, the scanner's own thread sends the platen at size about every 100 ms.
        public TpApiError StartPreviewDFC(eCaptureType type, eCaptureMode mode, uint dfcControl, Size size)
        {
            lock (sync)
            {
                if (!open || state != eCaptureState.CSTATE_NONE) return TpApiError.TPAPI_NOT_READY;
                DfcControl = dfcControl;
                frameSize = size;
                state = eCaptureState.CSTATE_PREVIEW;
                int preview = ++previews;
                new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(100);
                        lock (sync)
                        {
                            if (state != eCaptureState.CSTATE_PREVIEW || preview != previews) return;
                            Send(eCaptureState.CSTATE_PREVIEW);
                        }
                    }
                }) { IsBackground = true }.Start();
                return TpApiError.TPAPI_OK;
            }
        }

        // The state that the control leads to is reported before this returns, and no preview frame follows it.
        public TpApiError CaptureControl(eCapControl control)
        {
            lock (sync)
            {
                eCaptureState next;
                if (control == eCapControl.CONTROL_CAPTURE && state == eCaptureState.CSTATE_PREVIEW)
                    next = eCaptureState.CSTATE_CAPTURED;
                else if (control == eCapControl.CONTROL_ACCEPT && state == eCaptureState.CSTATE_CAPTURED)
                    next = eCaptureState.CSTATE_FINISHED;
                else if (control == eCapControl.CONTROL_ABORT && state != eCaptureState.CSTATE_NONE)
                    next = eCaptureState.CSTATE_ABORTED;
                else return TpApiError.TPAPI_NOT_READY;

                state = next == eCaptureState.CSTATE_CAPTURED ? next : eCaptureState.CSTATE_NONE;
                Send(next);
                return TpApiError.TPAPI_OK;
            }
        }

        private void Send(eCaptureState reported)
        {
            TP_ImgCallBk?.Invoke(reported, Platen(frameSize), frameSize);
        }

        public TpApiError GetImageQA(ref s_imgQA quality)
        {
            return TpApiError.TPAPI_OK;
        }

        public TpApiError IsDeviceUISupported(eUIType type, ref bool supported)
        {
            supported = true;
            return TpApiError.TPAPI_OK;
        }

        public TpApiError GetDeviceUI(eUIType type, ref s_442TriLED tri)
        {
            tri = leds;
            return TpApiError.TPAPI_OK;
        }

        public TpApiError SetDeviceUI(eUIType type, s_442TriLED tri)
        {
            leds = tri;
            return TpApiError.TPAPI_OK;
        }

        private static Image LoadPlaten()
        {
            string file = Environment.GetEnvironmentVariable("TPAPI_PLATEN");
            if (!string.IsNullOrEmpty(file)) return Image.FromFile(file);
            Bitmap empty = new Bitmap(1600, 1000);
            using (Graphics g = Graphics.FromImage(empty)) g.Clear(Color.White);
            return empty;
        }

        // The platen scaled to size as 8-bit grey, one byte a pixel, rows top down.
        private static byte[] Platen(Size size)
        {
            using (Image platen = LoadPlaten())
            using (Bitmap frame = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(frame)) g.DrawImage(platen, 0, 0, size.Width, size.Height);
                BitmapData data = frame.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.ReadOnly, frame.PixelFormat);
                int[] argb = new int[size.Width * size.Height];
                Marshal.Copy(data.Scan0, argb, 0, argb.Length);
                frame.UnlockBits(data);
                return Array.ConvertAll(argb, c => (byte)((299 * ((c >> 16) & 255) + 587 * ((c >> 8) & 255) + 114 * (c & 255)) / 1000));
            }
        }
    }
}
