/*
 * Drives a TPAPI fingerprint scanner from a Windows Forms window. InitAgileTP initializes the API,
 * opens the first listed device and registers PreviewCallBack for its image and state events;
 * StartCapture then checks the chosen capture type, sizes the picture box and starts a preview.
 * Each device callback stores the reported state, image buffer and size in shared fields, then
 * queues PreviewInvoke on the form's thread with BeginInvoke. PreviewInvoke draws frames as 8-bit
 * indexed bitmaps and acts on the capture state. A captured image is accepted automatically; when
 * the device reports the capture finished, the buffer is exposed through finishedImageBuf and
 * FPCaptured is raised. StopCapture aborts the capture, closes the device and terminates the API,
 * so InitAgileTP must run again before the next capture.
 */
using log4net;
using log4net.Config;
using System;
using System.Drawing;
using System.Windows.Forms;
using TPAPI.NetWrapper;
using static TPAPI.NetWrapper.TpApiDevice;
using System.Drawing.Imaging;
using System.Threading;
using System.IO.Ports;

namespace FPAgileTP
{
    /// <summary>
    /// Holds one scanner session. The constructors only store the display targets, and nothing
    /// touches the device until InitAgileTP runs.
    /// </summary>
    public class AgileTP
    {
        /// <summary>
        /// Values for cTypeInfo.statusLED. SetUIProgress maps LEFT, RIGHT and MID to the left-four,
        /// right-four and thumb progress LEDs; NONE selects no LED.
        /// </summary>
        private const int LED_NONE = 0;
        private const int LED_LEFT = 1;
        private const int LED_MID = 2;
        private const int LED_RIGHT = 3;
        /// <summary>
        /// Most rows a single FLAT3 preview callback copies into the preview buffer; any larger
        /// shortfall in height is clamped to this.
        /// </summary>
        private const int BANDED_LINES = 4;

        private const string strAppName = "TPAPI .NET Sample Application";

        /// <summary>
        /// Filled by TpApi_GetDeviceList. Only the first entry is opened and kept in m_Device.
        /// </summary>
        private TpApiDevice[] m_tpDevices = null;
        private TpApiDevice m_Device = null;
        /// <summary>
        /// Current capture type. Its numeric value indexes capTypeInfo, so it must stay below the
        /// table's 21 entries. InitScannerAPI sets it to CTYPE_SLAP4_RIGHT, and StartCapture may
        /// replace it.
        /// </summary>
        private TpApiDevice.eCaptureType m_capType;
        private Image m_capTypeImg = null;

        /// <summary>
        /// Base type taken from the table entry for m_capType. StartCapture checks calibration for
        /// this type rather than for m_capType.
        /// </summary>
        private TpApiDevice.eCaptureType m_baseType;
        /// <summary>
        /// Last non-pad state reported by PreviewCallBack. StartCapture and PreviewInvoke branch on
        /// it, and CaptureCleanup resets it to NONE.
        /// </summary>
        private TpApiDevice.eCaptureState m_capState = TpApiDevice.eCaptureState.CSTATE_NONE;
        /// <summary>
        /// Pending pad event (top, center or bottom), held apart from m_capState. NONE means no
        /// event is waiting; PreviewCallBack drops new pad events while one is pending.
        /// </summary>
        private TpApiDevice.eCaptureState m_UIState = TpApiDevice.eCaptureState.CSTATE_NONE;
        /// <summary>
        /// Filled by GetDeviceInfo when InitAgileTP first sees the device connected.
        /// </summary>
        private AgileTP.DeviceInfo m_devInfo;
        /// <summary>
        /// Set true only after the API is initialized and the first device opened. StopCapture
        /// clears it so that InitAgileTP initializes again.
        /// </summary>
        public bool m_initialized = false;
        /// <summary>
        /// Connection state seen at the previous InitAgileTP call, used to act only when the state
        /// changes.
        /// </summary>
        bool m_Connected = false;

        /// <summary>
        /// Set true when a preview starts and false by CaptureCleanup.
        /// </summary>
        private bool m_bCaptureInProgress = false;

        /// <summary>
        /// Width and height in pixels of m_imageBuf, which holds one byte per pixel in rows of
        /// m_xsize bytes.
        /// </summary>
        private UInt16 m_xsize;
        private UInt16 m_ysize;
        private byte[] m_imageBuf = null;
        /// <summary>
        /// At the finished state this refers to the same array as m_imageBuf; no copy is made.
        /// </summary>
        public byte[] finishedImageBuf;
        private UInt16 finishedXsize;
        private UInt16 finishedYsize;
        /// <summary>
        /// Picture box bounds read at the start of StartCapture. FLAT3 captured frames are centred
        /// vertically inside this area.
        /// </summary>
        private Rectangle m_imgArea;

        private PictureBox ImageBox;

        /// <summary>
        /// Created once per instance and passed to BeginInvoke on every callback.
        /// </summary>
        PreviewInvokeDelegate PreviewMethod;
        /// <summary>
        /// Graphics for ImageBox, used to paint the box in its back colour. StartCapture replaces
        /// it and UnInitAgileTP disposes it.
        /// </summary>
        Graphics imageGraphic;
        /// <summary>
        /// Form whose thread runs PreviewInvoke through BeginInvoke. It is set by the first
        /// constructor or by StartCapture.
        /// </summary>
        Form frm;

        /// <summary>
        /// Signature of FPCaptured. It takes no arguments, so the image has to be read from
        /// finishedImageBuf.
        /// </summary>
        public delegate void FPCapturedHandler();
        private delegate void PreviewInvokeDelegate();

        // Class representing capture type info 
        public class cTypeInfo
        {
            /// <summary>
            /// Capture type that StartCapture asks the device about when checking calibration.
            /// </summary>
            public TpApiDevice.eCaptureType base_ctype;
            public int statusLED;               // LED_LEFT, LED_RIGHT, LED_MID or LED_NONE
            public cTypeInfo(TpApiDevice.eCaptureType ctype, int LED)
            {
                base_ctype = ctype;
                statusLED = LED;
            }
        }

        // Ordered by capture type
        private cTypeInfo[] capTypeInfo = new cTypeInfo[]
        {
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_NONE),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_SLAP1, LED_NONE),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_SLAP4, LED_NONE),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_FLAT3, LED_NONE),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_SLAP4, LED_LEFT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_SLAP4, LED_RIGHT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_SLAP4, LED_MID),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_SLAP1, LED_MID),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_SLAP1, LED_MID),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_MID),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_LEFT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_LEFT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_LEFT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_LEFT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_MID),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_RIGHT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_RIGHT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_RIGHT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_ROLL1, LED_RIGHT),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_PALM, LED_NONE),
            new cTypeInfo(TpApiDevice.eCaptureType.CTYPE_PALM, LED_NONE),
        };

        /// <summary>
        /// API handle that initializes and terminates the library and lists devices.
        /// </summary>
        TpApi CTpApi = new TpApi();

        /// <summary>
        /// Raised on the form's thread from PreviewInvoke when the device reports CSTATE_FINISHED,
        /// after finishedImageBuf is set.
        /// </summary>
        public event FPCapturedHandler FPCaptured;

        /// <summary>
        /// Calls the attached handlers; with none attached, nothing happens.
        /// </summary>
        protected virtual void OnFPCaptured()
        {
            if (FPCaptured != null) FPCaptured();
        }
        /// <summary>
        /// Set true when a capture ends by abort, cancel, failure, rejection or a roll that is too
        /// fast. The finished path does not set it, and nothing in this class sets it back to
        /// false.
        /// </summary>
        public Boolean IsCapturedFinish { get; set; }

        /// <summary>
        /// Resolution in dots per inch stamped on every drawn bitmap. InitAgileTP may replace it
        /// with the device value, and StartCapture sets it to 500.
        /// </summary>
        float m_capRes = 500;
        /// <summary>
        /// Image quality data, refreshed by PreviewCallBack each time a captured frame arrives.
        /// </summary>
        TpApiDevice.s_imgQA m_quality = new TpApiDevice.s_imgQA();
        /// <summary>
        /// Foot switch handle, closed in UnInitAgileTP.
        /// </summary>
        private DelcomHID m_FootSw = new DelcomHID();
        /// <summary>
        /// One byte per pixel, indexing a 256-entry palette, which matches the layout of the device
        /// buffers.
        /// </summary>
        private PixelFormat m_format = PixelFormat.Format8bppIndexed;

        /// <summary>
        /// Scales the image size down until it fits maxImgArea, keeping its aspect ratio, rounds
        /// the width down to a multiple of 4 and centres the result in the area. Example: a
        /// 1600x1000 image in area (0,0,800,600). Height 1000 becomes 600 and width 960; 960 is
        /// wider than 800, so width becomes 800 and height 800*1000/1600 = 500. Then X = 0 and Y =
        /// (600-500)/2 = 50. An image that already fits only has its width rounded down.
        /// </summary>
        Rectangle ImageShrinkToFit(Size imgSz, Rectangle maxImgArea)
        {
            Rectangle imgArea = new Rectangle();

            imgArea.Height = imgSz.Height;
            // Clearing the two low bits rounds down to a multiple of 4; for example, 801 becomes
            // 800.
            imgArea.Width = imgSz.Width & ~0x03;
            if (imgArea.Height > maxImgArea.Height)
            {
                imgArea.Height = maxImgArea.Height;
                // Width follows the clamped height in the image's ratio and is then rounded down
                // to a multiple of 4.
                imgArea.Width = (imgArea.Height * imgSz.Width / imgSz.Height) & ~0x03;
            }

            if (imgArea.Width > maxImgArea.Width)
            {
                imgArea.Width = (maxImgArea.Width) & ~0x03;
                // Width is checked after height, so an image too large in both directions ends up
                // limited by whichever side is tighter.
                imgArea.Height = imgArea.Width * imgSz.Height / imgSz.Width;
            }

            // Leftover space is split evenly on both sides; integer division drops an odd pixel.
            imgArea.X = maxImgArea.Left + ((maxImgArea.Width - imgArea.Width) / 2);
            imgArea.Y = maxImgArea.Top + ((maxImgArea.Height - imgArea.Height) / 2);

            return imgArea;
        }

        /// <summary>
        /// Stores the box and form used for drawing and for queuing PreviewInvoke; the device is
        /// not touched here.
        /// </summary>
        public AgileTP(PictureBox imgBox, Form frm1)
        {
            ImageBox = imgBox;
            frm = frm1;
            PreviewMethod = new PreviewInvokeDelegate(PreviewInvoke);
            m_initialized = false;
        }
        /// <summary>
        /// Leaves ImageBox and frm null, so StartCapture must supply them before callbacks can be
        /// drawn or queued.
        /// </summary>
        public AgileTP()
        {
            PreviewMethod = new PreviewInvokeDelegate(PreviewInvoke);
            m_initialized = false;
        }
        /// <summary>
        /// Built from the GetRegDevInfo model text of every listed device. A value of exactly
        /// MORPHOTOP makes PreviewInvoke pause one second before accepting a capture.
        /// </summary>
        string Model = "";
        /// <summary>
        /// Palette for preview and final frames: entry i is grey level i.
        /// </summary>
        ColorPalette gPalette;

        /// <summary>
        /// Builds gPalette once. A throwaway 8bpp bitmap supplies a ColorPalette object, since that
        /// class has no public constructor, and the copy it returns is filled with 256 grey levels.
        /// </summary>
        private void greyPalette()
        {
            if (gPalette == null)
            {
                Bitmap bm = new Bitmap(16, 16, m_format);
                gPalette = bm.Palette;
                for (int i = 0; i < bm.Palette.Entries.Length; i++)
                {
                    gPalette.Entries[i] = Color.FromArgb(i, i, i);
                }
            }
        }
        /// <summary>
        /// Palette for captured frames. Even entries are grey, and odd entries have red fixed at
        /// 255, so odd pixel values show a red tint. For example, 100 is (100,100,100) and 101 is
        /// (255,101,101).
        /// </summary>
        ColorPalette dPalette;
        private void decoratedPalette()
        {
            if (dPalette == null)
            {
                Bitmap bm = new Bitmap(16, 16, m_format);
                dPalette = bm.Palette;
                for (int i = 0; i < bm.Palette.Entries.Length; i++)
                {
                    if (i == 0 || (i % 2) == 0)
                        dPalette.Entries[i] = Color.FromArgb(i, i, i);
                    else
                        dPalette.Entries[i] = Color.FromArgb(255, i, i);
                }
            }
        }
        /// <summary>
        /// Palette for FLAT3 preview frames: values 0 to 3 are red, yellow, green and blue, and
        /// every value from 4 up is grey.
        /// </summary>
        ColorPalette sPalette;
        private void speedPalette()
        {
            if (sPalette == null)
            {
                Bitmap bm = new Bitmap(16, 16, m_format);
                sPalette = bm.Palette;
                sPalette.Entries[0] = Color.Red;
                sPalette.Entries[1] = Color.Yellow;
                sPalette.Entries[2] = Color.MediumSeaGreen;
                sPalette.Entries[3] = Color.Blue;
                for (int i = 4; i < bm.Palette.Entries.Length; i++)
                {
                    sPalette.Entries[i] = Color.FromArgb(i, i, i);
                }
            }
        }

        /// <summary>
        /// Re-entry guard for DrawFrame. A call arriving while a frame is being drawn is dropped,
        /// not queued.
        /// </summary>
        private bool drawing = false;
        /// <summary>
        /// Turns a one-byte-per-pixel buffer of xsize by ysize into an 8bpp bitmap with the given
        /// palette and m_capRes resolution, then sets it as ImageBox's image. Rows are padded to a
        /// multiple of 4 bytes because GDI+ bitmap rows are 4-byte aligned.
        /// </summary>
        private void DrawFrame(UInt16 xsize, UInt16 ysize, byte[] imageBuf, ColorPalette palette, Int32 x, Int32 y, Int32 width, Int32 height)
        {
            lock (ImageBox)
            {
                // The test and the set happen under one lock, so two callers cannot both start
                // drawing.
                if (drawing) return;

                drawing = true;
            }

            Bitmap img;
            byte[] buf;

            // Padding bytes per row. Example: xsize 301 gives 301 % 4 = 1 and 3 padding bytes, so
            // each row becomes 304 bytes. A width divisible by 4 gives 4, which means no padding
            // is needed.
            int stride = 4 - xsize % 4;
            if (stride != 4)
            {
                // Bitmap pixels must begin at 4-byte boundaries!
                // If our image data is not on those boundaries, we need to adjust

                buf = new byte[(xsize + stride) * ysize];

                // Rows are copied one at a time, each followed by its padding bytes set to 0xFF; i
                // walks the packed source and j the padded copy.
                Int32 i = 0, j = 0;
                for (int row = 0; row < ysize; row++)
                {
                    for (int col = 0; col < xsize; col++)
                        buf[j++] = imageBuf[i++];

                    for (int col2 = 0; col2 < stride; col2++)
                        buf[j++] = 0xFF;
                }
            }
            else
            {
                // No padding: the caller's buffer already has aligned rows and is used as it is.
                stride = 0;
                buf = imageBuf;
            }

            // stride now holds the padded row length, which for 8bpp equals the Stride that GDI+
            // gives the locked bitmap.
            stride += xsize;

            // buf stays pinned only inside the fixed block, so the Bitmap gets its own copy of the
            // pixels; the bitmap shown later no longer depends on where the managed array lies.
            unsafe
            {
                fixed (byte* p = buf)
                {
                    img = new Bitmap(xsize, ysize, m_format);
                    BitmapData bits = img.LockBits(new Rectangle(0, 0, xsize, ysize), ImageLockMode.WriteOnly, m_format);
                    // Copies all ysize padded rows in one block. The destination size passed is
                    // the locked bitmap's own Stride times ysize, so a larger copy throws instead
                    // of writing past the bitmap.
                    Buffer.MemoryCopy(p, (void*)bits.Scan0, bits.Stride * ysize, stride * ysize);
                    img.UnlockBits(bits);
                }
            }

            // The palette is applied after the pixels are written; it only decides how the index
            // values are shown.
            img.Palette = palette;
            // Uses m_capRes for both horizontal and vertical DPI.
            img.SetResolution(m_capRes, m_capRes);

            // The frame it replaces is disposed, so its native bitmap is released at once.
            Image previous = ImageBox.Image;
            ImageBox.Image = img;
            if (previous != null)
                previous.Dispose();

            // Clearing the flag lets the next frame be drawn; frames dropped meanwhile are not
            // redrawn.
            drawing = false;
        }

        /// <summary>
        /// Returns the session to the idle state, so StartCapture will begin a new preview. With
        /// bClrImg true it also removes the shown image and paints the box in its back colour.
        /// </summary>
        private void CaptureCleanup(bool bClrImg)
        {
            if (bClrImg)
            {
                ImageBox.Image = null;
                // Needs the Graphics created by StartCapture.
                imageGraphic.Clear(ImageBox.BackColor);
            }
            m_bCaptureInProgress = false;
            m_capState = TpApiDevice.eCaptureState.CSTATE_NONE;
            m_UIState = TpApiDevice.eCaptureState.CSTATE_NONE;
        }

        /// <summary>
        /// Reads make, model, serial number and software version into m_devInfo. On an error code
        /// it shows a message box and leaves m_devInfo as it was.
        /// </summary>
        private void GetDeviceInfo()
        {
            TpApiDevice.s_devInfo di = new TpApiDevice.s_devInfo();
            TpApiError rc = m_Device.GetDeviceInfo(ref di);
            if (rc == TpApiError.TPAPI_OK)
            {
                // Assembler/Manufacturer
                m_devInfo.Make = "";
                // Each byte is appended as a character, and the loop stops at the first zero byte.
                for (int i = 0; (i < di.assy_make.Length) && (di.assy_make[i] != 0); i++)
                    m_devInfo.Make += (char)di.assy_make[i];

                // Assembler/Model
                m_devInfo.Model = "";
                for (int i = 0; (i < di.assy_model.Length) && (di.assy_model[i] != 0); i++)
                    m_devInfo.Model += (char)di.assy_model[i];

                // Assembler/Serial Number
                m_devInfo.SN = "";
                for (int i = 0; (i < di.assy_sn.Length) && (di.assy_sn[i] != 0); i++)
                    m_devInfo.SN += (char)di.assy_sn[i];

                // Software Version
                m_devInfo.Version = "";
                for (int i = 0; (i < di.sw_version.Length) && (di.sw_version[i] != 0); i++)
                    m_devInfo.Version += (char)di.sw_version[i];
            }
            else MessageBox.Show(rc.ToString() + " error retrieving deviceInfo", "GetDeviceInfo Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // private struct used to keep device info
        private struct DeviceInfo
        {
            public string Make;
            public string Model;
            public string SN;
            public string Version;
        }

        // performs basic scanner API and device initialization
        private void InitScannerAPI()
        {

            // Any exception is logged and swallowed, leaving m_initialized false so that a later
            // InitAgileTP tries again.
            try
            {
                Logger.LogDebug("Initialize Start");
                if (!m_initialized)
                {
                    // Called before initializing, even on the first run, so the same path serves a
                    // restart after StopCapture clears m_initialized.
                    CTpApi.TpApi_TerminateAPI();

                    TpApiError rc = CTpApi.TpApi_InitializeApi();

                    if (rc == TpApiError.TPAPI_OK)
                    {
                        // size goes in as 8, and its value after the call is taken as the number
                        // of devices listed. On an error code it is forced to 0, so no device is
                        // read.
                        uint size = 8;
                        Logger.LogDebug("Initialize Before getDevice list");
                        rc = CTpApi.TpApi_GetDeviceList(ref size, ref m_tpDevices);
                        Logger.LogDebug("Number of Devices :" + size.ToString());
                        if (rc != TpApiError.TPAPI_OK) size = 0;

                        // Get Assembler/Model
                        for (uint i = 0; i < size; i++)
                        {
                            TpApi.s_regDevInfo regDevInfo = m_tpDevices[i].GetRegDevInfo();

                            // Appends each element's ToString text, up to the first zero, for
                            // every listed device.
                            for (int p = 0; (p < regDevInfo.assy_model.Length) && (regDevInfo.assy_model[p] != 0); p++)
                                Model += regDevInfo.assy_model[p].ToString();
                        }

                        if (size > 0)
                        {
                            // Default type until StartCapture chooses one; InitAgileTP reads the
                            // resolution for it.
                            m_capType = TpApiDevice.eCaptureType.CTYPE_SLAP4_RIGHT;
                            // Only the first device is used, whatever the count.
                            m_Device = m_tpDevices[0];


                            rc = m_Device.OpenDevice();
                            Logger.LogDebug("Opent Device Completed");
                            if (rc == TpApiError.TPAPI_OK)
                            {
                                // The callback is registered, and m_initialized set, only after a
                                // successful open. A failed open shows a message and leaves
                                // m_initialized false.
                                m_Device.TP_ImgCallBk = new TpApiDevice.TpApi_CallBack(PreviewCallBack);

                                m_initialized = true;
                            }
                            else MessageBox.Show(rc.ToString() + " error opening device", "Open Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        Logger.LogDebug("Initilisation Completed");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in Initilisation Device :", ex);
            }
        }

        /// <summary>
        /// Sets one progress LED on devices that report the VISIO biometric UI, choosing the LED
        /// from the statusLED of m_capType's table entry. With PreserveFC, the current UI state is
        /// read first and its three progress LEDs switched off, so only the chosen one shows and
        /// other fields keep their values. Without it, the other fields start from a default
        /// struct. If the UI query fails or the UI is not supported, nothing changes and TPAPI_OK
        /// is returned.
        /// </summary>
        private TpApiError SetUIProgress(TpApiDevice.eCaptureType capType, TpApiDevice.eLEDState LEDState, bool PreserveFC)
        {
            TpApiError rc = TpApiError.TPAPI_OK;
            bool uiSupported = false;
            TpApiDevice.s_442TriLED tri = new TpApiDevice.s_442TriLED();

            if (m_Device.IsDeviceUISupported(TpApiDevice.eUIType.UITYPE_BIOMETRIC_VISIO, ref uiSupported) == TpApiError.TPAPI_OK)
            {
                if (uiSupported)
                {
                    if (PreserveFC)
                    {
                        rc = m_Device.GetDeviceUI(TpApiDevice.eUIType.UITYPE_BIOMETRIC_VISIO, ref tri);
                        if (rc != TpApiError.TPAPI_OK) return rc;

                        tri.left_four_progress = TpApiDevice.eLEDState.LEDSTATE_OFF;
                        tri.right_four_progress = TpApiDevice.eLEDState.LEDSTATE_OFF;
                        tri.thumb_progress = TpApiDevice.eLEDState.LEDSTATE_OFF;
                    }

                    // A NONE entry changes no LED, but SetDeviceUI is still called with the struct
                    // as built.
                    if (capTypeInfo[(int)m_capType].statusLED == LED_LEFT)
                        tri.left_four_progress = LEDState;
                    else if (capTypeInfo[(int)m_capType].statusLED == LED_RIGHT)
                        tri.right_four_progress = LEDState;
                    else if (capTypeInfo[(int)m_capType].statusLED == LED_MID)
                        tri.thumb_progress = LEDState;

                    rc = m_Device.SetDeviceUI(TpApiDevice.eUIType.UITYPE_BIOMETRIC_VISIO, tri);
                }
            }

            return rc;
        }

        /// <summary>
        /// Runs on the form's thread for each queued callback and reads the shared fields as they
        /// are when it runs, which may already hold a later callback's values. A pending pad event
        /// is handled first and ends the call. Otherwise m_capState decides whether to draw a
        /// preview, accept a captured image, publish the finished one or clean up after an
        /// unsuccessful capture. Exceptions are logged and swallowed.
        /// </summary>
        private void PreviewInvoke()
        {
            try
            {
                // Until a buffer exists, pad events are not handled here either. m_UIState then
                // stays set, so PreviewCallBack keeps dropping later pad events.
                if (m_imageBuf == null || m_imageBuf.Length == 0)
                    return;

                // The center pad means capture in preview and reject when captured; the bottom pad
                // means abort in preview and accept when captured; the top pad is ignored. Each
                // case clears m_UIState first so that the next pad event can be taken.
                switch (m_UIState)
                {
                    case TpApiDevice.eCaptureState.CSTATE_UI_PAD_TOP:
                        m_UIState = TpApiDevice.eCaptureState.CSTATE_NONE;
                        return;
                    case TpApiDevice.eCaptureState.CSTATE_UI_PAD_CENTER:
                        m_UIState = TpApiDevice.eCaptureState.CSTATE_NONE;

                        if (m_capState == TpApiDevice.eCaptureState.CSTATE_PREVIEW)
                        {
                            //  Preview/Capture --> Capture
                            MessageBox.Show("Scan Button Pressed", "Preview State", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // The control request is sent only after the user closes the message
                            // box.
                            m_Device.CaptureControl(TpApiDevice.eCapControl.CONTROL_CAPTURE);
                        }
                        else if (m_capState == TpApiDevice.eCaptureState.CSTATE_CAPTURED)
                        {
                            //  Reject
                            MessageBox.Show("Scan Button Pressed", "Captured State", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            m_Device.CaptureControl(TpApiDevice.eCapControl.CONTROL_ABORT);
                        }
                        else
                        {
                            MessageBox.Show("Scan Button Pressed", "Other State", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        return;
                    case TpApiDevice.eCaptureState.CSTATE_UI_PAD_BOTTOM:
                        m_UIState = TpApiDevice.eCaptureState.CSTATE_NONE;

                        if (m_capState == TpApiDevice.eCaptureState.CSTATE_PREVIEW)
                        {
                            // Stop Preview
                            MessageBox.Show("Save Button Pressed", "Preview State", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            m_Device.CaptureControl(TpApiDevice.eCapControl.CONTROL_ABORT);
                        }
                        else if (m_capState == TpApiDevice.eCaptureState.CSTATE_CAPTURED)
                        {
                            //  Accept
                            MessageBox.Show("Save Button  Pressed", "Captured State", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            m_Device.CaptureControl(TpApiDevice.eCapControl.CONTROL_ACCEPT);
                        }
                        else
                        {
                            MessageBox.Show("Save Button Pressed", "Other State", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        return;
                }

                switch (m_capState)
                {
                    case TpApiDevice.eCaptureState.CSTATE_PREVIEW:
                        // FLAT3 previews use the four-colour speed palette; all other types use
                        // grey.
                        if (m_capType == TpApiDevice.eCaptureType.CTYPE_FLAT3)
                            DrawFrame(m_xsize, m_ysize, m_imageBuf, sPalette, 0, 0, ImageBox.Width, ImageBox.Height);
                        else DrawFrame(m_xsize, m_ysize, m_imageBuf, gPalette, 0, 0, ImageBox.Width, ImageBox.Height);

                        // Asks the box to repaint with the new image.
                        ImageBox.Invalidate();
                        break;
                    case TpApiDevice.eCaptureState.CSTATE_STARTED:
                        Logger.LogDebug("Capture states CSTATE_STARTED");
                        ImageBox.Invalidate();
                        break;
                    case TpApiDevice.eCaptureState.CSTATE_CAPTURED:
                        Logger.LogDebug("Capture states CSTATE_CAPTURED");
                        if (m_capType == TpApiDevice.eCaptureType.CTYPE_FLAT3)
                        {
                            // For FLAT3, the box is resized to the captured height and centred
                            // vertically in the area saved by StartCapture. For example, area top
                            // 10 and height 600 with m_ysize 400 gives top 110.
                            ImageBox.Top = m_imgArea.Top + (m_imgArea.Height - m_ysize) / 2;
                            ImageBox.Height = m_ysize;
                        }

                        // Drawn with the palette that tints odd values red.
                        DrawFrame(m_xsize, m_ysize, m_imageBuf, dPalette, 0, 0, ImageBox.Width, ImageBox.Height);
                        if (Model.Equals("MORPHOTOP"))
                        {
                            // Blocks the form's thread for one second before accepting, only when
                            // Model is exactly MORPHOTOP.
                            Thread.Sleep(1000);
                        }
                        // Every captured image is accepted here without user input.
                        m_Device.CaptureControl(TpApiDevice.eCapControl.CONTROL_ACCEPT);
                        Logger.LogDebug("Capture states CSTATE_CAPTURED  end");
                        break;

                    case TpApiDevice.eCaptureState.CSTATE_FINISHED:

                        Logger.LogDebug("Final image capture start");

                        //finalize image here & copy over panel image
                        finishedImageBuf = m_imageBuf;
                        finishedXsize = m_xsize;
                        finishedYsize = m_ysize;

                        // Handlers run before the final frame is drawn and before cleanup, so
                        // m_capState is still FINISHED while they run.
                        OnFPCaptured();

                        if (m_capType == TpApiDevice.eCaptureType.CTYPE_FLAT3)
                        {
                            Size imgSz = new Size();
                            imgSz.Width = finishedXsize;
                            imgSz.Height = finishedYsize;
                            Rectangle maxImgArea = new Rectangle(ImageBox.Left, ImageBox.Top, ImageBox.Width, ImageBox.Height);
                            // The fitted rectangle is computed from the box's current position and
                            // size.
                            maxImgArea = ImageShrinkToFit(imgSz, maxImgArea);

                            DrawFrame(finishedXsize, finishedYsize, finishedImageBuf, gPalette, maxImgArea.Left, maxImgArea.Top, maxImgArea.Width, maxImgArea.Height);
                        }
                        else
                        {
                            DrawFrame(finishedXsize, finishedYsize, finishedImageBuf, gPalette, 0, 0, ImageBox.Width, ImageBox.Height);
                        }

                        // PreserveFC is false, so the other progress LEDs in the struct start from
                        // defaults.
                        SetUIProgress(m_capType, TpApiDevice.eLEDState.LEDSTATE_ON, false);

                        // The final image stays on screen; only the state is reset, so the next
                        // StartCapture starts a new preview.
                        CaptureCleanup(false);

                        Logger.LogDebug("Final image capture end");
                        Logger.LogDebug(finishedImageBuf.Length.ToString());
                        break;
                    case TpApiDevice.eCaptureState.CSTATE_ABORTED:
                        Logger.LogDebug("Capture states CSTATE_ABORTED");
                        // Red LED, image cleared, and IsCapturedFinish set for the caller to see.
                        SetUIProgress(m_capType, TpApiDevice.eLEDState.LEDSTATE_RED, false);

                        CaptureCleanup(true);
                        IsCapturedFinish = true;
                        break;
                    case TpApiDevice.eCaptureState.CSTATE_CANCELED:
                        Logger.LogDebug("Capture states CSTATE_CANCELED");
                        SetUIProgress(m_capType, TpApiDevice.eLEDState.LEDSTATE_RED, false);
                        CaptureCleanup(true);
                        IsCapturedFinish = true;
                        break;
                    case TpApiDevice.eCaptureState.CSTATE_FAILED:
                        Logger.LogDebug("Capture states CSTATE_FAILED");
                        // Reported to the user with a dialog; the LED is not changed.
                        MessageBox.Show("Image Capture Failed", "Capture Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        CaptureCleanup(true);
                        IsCapturedFinish = true;
                        break;
                    case TpApiDevice.eCaptureState.CSTATE_REJECTED:
                        Logger.LogDebug("Capture states CSTATE_REJECTED");
                        // Cleared with no LED change and no dialog.
                        CaptureCleanup(true);
                        IsCapturedFinish = true;
                        break;
                    case TpApiDevice.eCaptureState.CSTATE_TOOFAST:
                        Logger.LogDebug("Capture states CSTATE_TOOFAST");
                        MessageBox.Show("Hand Rolled Too Fast or Too Slow, Capture Failed", "Capture Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        CaptureCleanup(true);
                        IsCapturedFinish = true;
                        break;
                    // No capture in progress, so there is nothing to do.
                    case TpApiDevice.eCaptureState.CSTATE_NONE:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in AgileTp.previeInvoke", ex);
            }
        }

        /// <summary>
        /// Device callback for every state change, preview frame and pad press. It records the
        /// state and, where the state brings an image, the buffer and its size. It then queues
        /// PreviewInvoke on frm's thread with BeginInvoke and returns 0 without waiting. Exceptions
        /// are logged, and 0 is still returned.
        /// </summary>
        private int PreviewCallBack(TpApiDevice.eCaptureState CaptureState, byte[] ImageBuf, Size imgSz)
        {
            try
            {
                Logger.LogInfo("preview call back start");

                // A pad event goes to m_UIState only; m_capState keeps the capture's own state.
                if (CaptureState == TpApiDevice.eCaptureState.CSTATE_UI_PAD_BOTTOM || CaptureState == TpApiDevice.eCaptureState.CSTATE_UI_PAD_CENTER ||
                         CaptureState == TpApiDevice.eCaptureState.CSTATE_UI_PAD_TOP)
                {
                    // Only one pad event is held at a time. A second one arriving before
                    // PreviewInvoke handles the first returns at once, without queuing anything.
                    if (m_UIState == TpApiDevice.eCaptureState.CSTATE_NONE)
                    {
                        m_UIState = CaptureState;
                    }
                    else
                    {
                        // TPAPI UI event interupted pending UI event
                        return 0;
                    }
                }
                else if ((m_capState = CaptureState) == TpApiDevice.eCaptureState.CSTATE_PREVIEW)
                {
                    // FLAT3 previews keep the box-sized, 0xFF-filled buffer made by StartCapture
                    // and copy up to BANDED_LINES incoming rows into it in reverse order. Example:
                    // m_ysize 400 and incoming height 390 give drop 10, clamped to 4, so source
                    // rows 0 to 3 go to target rows 9, 8, 7 and 6. When the incoming height is not
                    // below m_ysize, nothing is copied.
                    if (m_capType == TpApiDevice.eCaptureType.CTYPE_FLAT3)
                    {
                        int newHeight = imgSz.Height;
                        if (newHeight < m_ysize)
                        {
                            int drop = m_ysize - newHeight;
                            if (drop > BANDED_LINES) drop = BANDED_LINES;
                            for (int i = 0; i < drop; i++)
                            {
                                int srcIndex = (i * imgSz.Width);
                                int tgtIndex = (m_ysize - 1 - (imgSz.Height + i)) * m_xsize;
                                // Each row copies imgSz.Width bytes, so the incoming width must
                                // not exceed m_xsize.
                                for (int j = 0; j < imgSz.Width; j++)
                                    m_imageBuf[tgtIndex + j] = ImageBuf[srcIndex + j];
                            }
                        }
                    }
                    else
                    {
                        // Other preview types take the device's buffer and size as they are,
                        // keeping a reference to the buffer.
                        m_xsize = (UInt16)imgSz.Width;
                        m_ysize = (UInt16)imgSz.Height;

                        m_imageBuf = ImageBuf;
                    }
                }
                else if ((m_capState == TpApiDevice.eCaptureState.CSTATE_CAPTURED) ||
                            (m_capState == TpApiDevice.eCaptureState.CSTATE_FINISHED))
                {
                    // Captured and finished images replace the buffer and size; other states, such
                    // as ABORTED, keep the previous ones.
                    m_xsize = (UInt16)imgSz.Width;
                    m_ysize = (UInt16)imgSz.Height;
                    m_imageBuf = ImageBuf;
                }

                if (m_imageBuf != null && m_imageBuf.Length > 0)
                {
                    // Quality data is read only for captured frames.
                    if (m_capState == TpApiDevice.eCaptureState.CSTATE_CAPTURED)
                        m_Device.GetImageQA(ref m_quality);
                }

                // PreviewMethod runs later on frm's thread. If frm is null, the exception is
                // caught and logged and the event is lost.
                frm.BeginInvoke(PreviewMethod);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in priew inovke ", ex);
            }
            Logger.LogInfo("preview call back end");
            return 0;
        }

        // Pop up a dialog box telling users to get all fingers off of the scanner platen
        public void CalibrationAgileTP()
        {
            // Support is queried for SLAP1, SLAP4 and PALM in that order. The first error shows a
            // message naming that type and ends the method.
            bool flatSupported = false;
            bool tpi500Supported = false;
            bool palmSupported = false;

            TpApiError rc = m_Device.IsCalibrationSupported(TpApiDevice.eCaptureType.CTYPE_SLAP1, ref flatSupported);

            if (rc == TpApiError.TPAPI_OK)
            {
                rc = m_Device.IsCalibrationSupported(TpApiDevice.eCaptureType.CTYPE_SLAP4, ref tpi500Supported);

                if (rc == TpApiError.TPAPI_OK)
                {
                    rc = m_Device.IsCalibrationSupported(TpApiDevice.eCaptureType.CTYPE_PALM, ref palmSupported);

                    if (rc != TpApiError.TPAPI_OK)
                    {
                        MessageBox.Show(rc.ToString() + " error retrieving palm calibration support", "Calibration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    MessageBox.Show(rc.ToString() + " error retrieving SLAP4 calibration support", "Calibration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show(rc.ToString() + " error retrieving SLAP1 calibration support", "Calibration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            if (rc != TpApiError.TPAPI_OK)
                return;

            // At least one type must support calibration.
            if (!flatSupported && !tpi500Supported && !palmSupported)
            {
                MessageBox.Show("Platen Calibration is not supported on the attached device", "Calibration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // After the user confirms, each supported type is calibrated in the order SLAP1,
            // SLAP4, PALM. Once one fails, the rest are skipped and the failure code is shown;
            // Cancel returns without calibrating.
            if (MessageBox.Show("Thoroughly clean and cover the scanner platen.", "Calibrate Platen", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                if (flatSupported)
                    rc = m_Device.CalibrateScanner(TpApiDevice.eCaptureType.CTYPE_SLAP1);

                if (rc == TpApiError.TPAPI_OK)
                {
                    if (tpi500Supported)
                        rc = m_Device.CalibrateScanner(TpApiDevice.eCaptureType.CTYPE_SLAP4);
                }

                if (rc == TpApiError.TPAPI_OK)
                {
                    if (palmSupported)
                        rc = m_Device.CalibrateScanner(TpApiDevice.eCaptureType.CTYPE_PALM);
                }

                if (rc == TpApiError.TPAPI_OK)
                    MessageBox.Show("Calibration completed successfully!\n\nPress OK to continue.", "Calibrate Platen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("Platen Calibration Failed (" + rc + ")\n\nPlease re-calibrate.", "Calibration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Initializes the API and opens the device if that has not yet succeeded, then acts on
        /// connection changes. On becoming connected it reads device info and sets m_capRes from
        /// the resolution for m_capType; on disconnecting it only clears the flag. Calling it again
        /// with the state unchanged does nothing more.
        /// </summary>
        public void InitAgileTP()
        {
            if (!m_initialized)
            {
                InitScannerAPI();
            }
            // Check to see if the device is connected.
            bool connected = m_Device != null ? m_Device.DeviceConnected() : false;
            if (connected && !m_Connected)
            {
                m_Connected = true;
                // Get the device information after we are connected.
                GetDeviceInfo();
                // Get the resoultion
                uint resolution = 0;
                if (m_Device.GetResolution(m_capType, ref resolution) == TpApiError.TPAPI_OK)
                {
                    m_capRes = resolution;
                }
            }
            else if (!connected && m_Connected)
            {
                m_Connected = false;
            }
        }
        /// <summary>
        /// Closes the foot switch and the device, terminates the API and disposes the Graphics.
        /// m_initialized is left as it is, so StopCapture clears it itself.
        /// </summary>
        public void UnInitAgileTP()
        {
            m_FootSw.Close();
            if (m_Device != null)
                m_Device.CloseDevice();
            CTpApi.TpApi_TerminateAPI();
            if (imageGraphic != null)
                imageGraphic.Dispose();
        }
        /// <summary>
        /// Reopens m_Device and registers PreviewCallBack again. m_Device must already have been
        /// set by InitAgileTP, and m_initialized is not changed.
        /// </summary>
        public void OpenDevice()
        {
            TpApiError rc = m_Device.OpenDevice();
            Logger.LogDebug("Opent Device Completed");
            if (rc == TpApiError.TPAPI_OK)
            {
                m_Device.TP_ImgCallBk = new TpApiDevice.TpApi_CallBack(PreviewCallBack);
            }
            else MessageBox.Show(rc.ToString() + " error opening device", "Open Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Steps the capture according to m_capState: when idle it sets up and starts a preview, in
        /// preview it asks the device to capture, and when captured it accepts. In any other state
        /// it does nothing and returns 0. Return codes: 0 success, 301 exception, 302 type
        /// unsupported or query failed, 303 not calibrated (the calibration dialog runs first), 304
        /// no video size, 305 preview did not start. InitAgileTP must have opened the device first.
        /// </summary>
        public int StartCapture(int slapType, bool[] dfcMapping, PictureBox imgBox, Form frm1)
        {
            try
            {
                ImageBox = imgBox;
                frm = frm1;
                Logger.LogInfo("capture Start..");
                // The graphics object is created again on every call, for the box passed in; the
                // previous one is disposed first, and UnInitAgileTP disposes the last one.
                if (imageGraphic != null)
                    imageGraphic.Dispose();
                imageGraphic = ImageBox.CreateGraphics();
                // The palettes are built on the first call and reused afterwards.
                greyPalette();
                speedPalette();
                decoratedPalette();

                // Read before the box is resized below, so a second start on the same box fits
                // inside the already shrunk area.
                m_imgArea = ImageBox.Bounds;
                if (m_capState == TpApiDevice.eCaptureState.CSTATE_NONE)
                {
                    bool supported = false;

                    // Chosen fingers take a four-finger slap. If slapType matches none of these,
                    // m_capType keeps its previous value.
                    if (dfcMapping != null)
                        m_capType = TpApiDevice.eCaptureType.CTYPE_SLAP4;
                    else if (slapType == SlapType.RightSlap)
                        m_capType = TpApiDevice.eCaptureType.CTYPE_SLAP4_RIGHT;
                    else if (slapType == SlapType.LeftSlap)
                        m_capType = TpApiDevice.eCaptureType.CTYPE_SLAP4_LEFT;
                    else if (slapType == SlapType.Thumbs)
                        m_capType = TpApiDevice.eCaptureType.CTYPE_THUMB_BANDED;

                    // a device is opened, make sure capture type is supported on this device
                    TpApiError rc = m_Device.IsCaptureTypeSupported(m_capType, ref supported);
                    // Codes 302 to 305 return without setting m_capState, which stays NONE.
                    if ((rc != TpApiError.TPAPI_OK) || (!supported))
                        return 302;

                    // Indexes the table by the numeric value of m_capType; calibration is checked
                    // for the matching entry's base type.
                    m_baseType = capTypeInfo[(int)m_capType].base_ctype;
                    rc = m_Device.IsCalibrated(m_baseType, ref supported);

                    //either we aren't calibrated or an error occurred trying to retrieve calibration state
                    if ((rc != TpApiError.TPAPI_OK) || (!supported))
                    {
                        CalibrationAgileTP();
                        return 303;
                    }

                    uint resolution = 0;
                    Size imgSz = new Size(0, 0);
                    rc = m_Device.GetMaxVideoSize(m_capType, ref imgSz);
                    if (rc != TpApiError.TPAPI_OK)
                        return 304;

                    // The fitted width is always a multiple of 4, so the box, and the FLAT3
                    // preview buffer sized from it, have 4-byte aligned rows.
                    imgSz.Width &= ~0x03;
                    Rectangle maxImgArea = new Rectangle(m_imgArea.Left, m_imgArea.Top, m_imgArea.Width, m_imgArea.Height);
                    maxImgArea = ImageShrinkToFit(imgSz, maxImgArea);

                    // The box is moved and resized to the fitted rectangle, and the preview is
                    // then requested at that size.
                    ImageBox.Left = maxImgArea.Left;
                    ImageBox.Top = maxImgArea.Top;
                    ImageBox.Size = maxImgArea.Size;

                    ImageBox.Image = null;
                    imageGraphic.Clear(ImageBox.BackColor);

                    // The device resolution is forced to 500 if it differs. m_capRes becomes 500
                    // even if reading or setting the resolution fails.
                    if (m_Device.GetResolution(m_capType, ref resolution) == TpApiError.TPAPI_OK)
                    {
                        if (resolution != 500)
                            m_Device.SetResolution(m_capType, 500);
                    }

                    m_capRes = 500;

                    // Both flags are combined into one bitmask.
                    TpApiDevice.eCaptureMode capMode = TpApiDevice.eCaptureMode.FORMAT_BMP1 | TpApiDevice.eCaptureMode.VIDEO_MODE;

                    if (dfcMapping != null)
                    {
                        // Each true entry sets that finger's bit in the mask. dfcMapping must be
                        // indexable by every finger index of FingerPosition.
                        UInt32 dfcCTRL = (UInt32)(
                          (dfcMapping[(int)FingerPosition.RightThumb] ? (int)TpApiDevice.BIT_RTHUMB : 0) |
                          (dfcMapping[(int)FingerPosition.RightIndexFinger] ? (int)TpApiDevice.BIT_RINDEX : 0) |
                          (dfcMapping[(int)FingerPosition.RightMiddleFinger] ? (int)TpApiDevice.BIT_RMIDDLE : 0) |
                          (dfcMapping[(int)FingerPosition.RightRingFinger] ? (int)TpApiDevice.BIT_RRING : 0) |
                          (dfcMapping[(int)FingerPosition.RightLittleFinger] ? (int)TpApiDevice.BIT_RLITTLE : 0) |

                          (dfcMapping[(int)FingerPosition.LeftThumb] ? (int)TpApiDevice.BIT_LTHUMB : 0) |
                          (dfcMapping[(int)FingerPosition.LeftIndexFinger] ? (int)TpApiDevice.BIT_LINDEX : 0) |
                          (dfcMapping[(int)FingerPosition.LeftMiddleFinger] ? (int)TpApiDevice.BIT_LMIDDLE : 0) |
                          (dfcMapping[(int)FingerPosition.LeftRingFinger] ? (int)TpApiDevice.BIT_LRING : 0) |
                          (dfcMapping[(int)FingerPosition.LeftLittleFinger] ? (int)TpApiDevice.BIT_LLITTLE : 0));

                        // A finger mapping starts a DFC preview with the mask; without one, a
                        // plain preview starts for m_capType.
                        rc = m_Device.StartPreviewDFC(m_capType, capMode, dfcCTRL, ImageBox.Size);
                    }
                    else
                    {
                        rc = m_Device.StartPreview(m_capType, capMode, ImageBox.Size);
                    }
                    // The blinking LED is set before rc is checked; a failed start then switches
                    // it to red.
                    SetUIProgress(m_capType, TpApiDevice.eLEDState.LEDSTATE_BLINK4, true);

                    if (rc != TpApiError.TPAPI_OK)
                    {
                        SetUIProgress(m_capType, TpApiDevice.eLEDState.LEDSTATE_RED, false);
                        return 305;
                    }
                    else
                    {
                        // The preview buffer is sized to the fitted box and filled with 0xFF,
                        // which the grey palette shows as white. FLAT3 preview rows are written
                        // into it, while other types replace it with the device's buffer.
                        m_xsize = (UInt16)ImageBox.Width;
                        m_ysize = (UInt16)ImageBox.Height;
                        m_imageBuf = new byte[m_xsize * m_ysize];
                        for (int i = 0; i < ((m_xsize) * (m_ysize)); i++)
                        {
                            m_imageBuf[i] = 0xFF;
                        }
                        m_bCaptureInProgress = true;
                        // Set here after StartPreview returns; later states come from
                        // PreviewCallBack.
                        m_capState = TpApiDevice.eCaptureState.CSTATE_PREVIEW;
                    }
                }
                else if (m_capState == TpApiDevice.eCaptureState.CSTATE_PREVIEW)
                {
                    // Start Preview ---> Capture
                    m_Device.CaptureControl(TpApiDevice.eCapControl.CONTROL_CAPTURE);
                }
                else if (m_capState == TpApiDevice.eCaptureState.CSTATE_CAPTURED)
                {
                    // Reject --> Accept
                    m_Device.CaptureControl(TpApiDevice.eCapControl.CONTROL_ACCEPT);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in AgileTp.StartCapture :", ex);
                return 301;
            }
        }

        /// <summary>
        /// Aborts any capture, resets the state without clearing the image, and shuts down the
        /// device and API. Every exception is swallowed, so a failure partway leaves the later
        /// steps undone. Afterwards, InitAgileTP runs the full initialization again.
        /// </summary>
        public void StopCapture()
        {
            try
            {
                m_Device.CaptureControl(TpApiDevice.eCapControl.CONTROL_ABORT);
                CaptureCleanup(false);
                m_initialized = false;
                UnInitAgileTP();
            }
            catch (Exception)
            {

            }
        }
    }
}
