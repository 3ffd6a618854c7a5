/*
 * Builds one window with a picture box and Scan and Calibrate buttons, hands the box and form to a
 * single AgileTP, initialises it, and runs the message loop. A nonzero StartCapture code is shown
 * in a message box, and each finished capture's byte count is written to the console. Closing the
 * form calls StopCapture.
 */
using FPAgileTP;
using log4net.Config;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Example
{
    // The program that uses AgileTP: Scan previews a right slap, Scan again captures it.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Sets up log4net's console output before AgileTP exists, so Logger's messages appear
            // from initialisation on.
            BasicConfigurator.Configure();
            Form form = new Form { Text = "AgileTP example", ClientSize = new Size(820, 560) };
            PictureBox box = new PictureBox { Bounds = new Rectangle(10, 10, 800, 500), SizeMode = PictureBoxSizeMode.Normal };
            Button scan = new Button { Text = "Scan", Location = new Point(10, 525) };
            Button calibrate = new Button { Text = "Calibrate", Location = new Point(100, 525) };
            form.Controls.AddRange(new Control[] { box, scan, calibrate });

            AgileTP agileTP = new AgileTP(box, form);
            agileTP.InitAgileTP();
            agileTP.FPCaptured += () => Console.WriteLine("Captured " + agileTP.finishedImageBuf.Length + " bytes");
            scan.Click += (sender, e) =>
            {
                int rc = agileTP.StartCapture(SlapType.RightSlap, null, box, form);
                if (rc != 0) MessageBox.Show("StartCapture returned " + rc, "Scan");
            };
            calibrate.Click += (sender, e) => agileTP.CalibrationAgileTP();
            form.FormClosing += (sender, e) => agileTP.StopCapture();
            Application.Run(form);
        }
    }
}
