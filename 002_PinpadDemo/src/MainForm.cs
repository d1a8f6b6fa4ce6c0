/*
 * Builds a fixed-layout window in code and drives one pinpad connection from it. Connect opens a
 * serial port, wraps its stream for a Pinpad and saves the chosen port and baud rate once the
 * device answers. ShowImage and Pay need that connection and report through the status line. A
 * payment runs on a background thread, and every callback or result it produces is posted back
 * with BeginInvoke before touching controls. The handlers share the pinpad, serialPort and payment
 * fields, and SetPaying keeps the buttons in line with whether a payment is under way.
 */
namespace PinpadDemo
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using PinpadDemo.Properties;
    using Sybedor.Api.Pinpad;

    /// <summary>
    /// The demo's window: connects to the pinpad on a serial port, shows a picture on the pinpad's
    /// screen and runs a payment.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly ComboBox portBox = new ComboBox();
        private readonly ComboBox baudBox = new ComboBox();
        private readonly Label deviceLabel = new Label();
        private readonly CheckBox ditherBox = new CheckBox();
        private readonly TextBox amountBox = new TextBox();
        private readonly Button payButton;
        private readonly Button approveButton;
        private readonly Button declineButton;
        private readonly Button cancelButton;
        private readonly Label messageLabel = new Label();
        private readonly Label statusLabel = new Label();
        /// <summary>
        /// Both are null while disconnected; Disconnect clears them together, and ShowImage and Pay
        /// check pinpad for null.
        /// </summary>
        private SerialPort serialPort;
        private Pinpad pinpad;
        /// <summary>
        /// The most recent payment, used by the Cancel, Approve and Decline handlers. It stays null
        /// until the first Pay, and SetPaying(false) keeps those buttons disabled until then.
        /// </summary>
        private Payment payment;

        public MainForm()
        {
            Text = "Pinpad demo";
            ClientSize = new Size(560, 200);
            portBox.Items.AddRange(SerialPort.GetPortNames());
            // Restores the last port and baud rate that connected successfully; Connect saves them
            // only after a connection works.
            portBox.Text = Settings.Default.SerialPort;
            baudBox.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            baudBox.Text = Settings.Default.BaudRate;
            ditherBox.Text = "Dither";
            Add(new Label { Text = "Port" }, 10, 13, 40);
            Add(portBox, 50, 10, 170);
            Add(new Label { Text = "Baud rate" }, 230, 13, 65);
            Add(baudBox, 295, 10, 80);
            Add(NewButton("Connect", Connect), 385, 9, 90);
            Add(deviceLabel, 10, 42, 540);
            Add(NewButton("Show image...", ShowImage), 10, 70, 110);
            Add(ditherBox, 130, 72, 80);
            Add(new Label { Text = "Amount" }, 10, 113, 50);
            Add(amountBox, 60, 110, 80);
            // Add returns its argument, so these readonly button fields can be assigned while the
            // buttons are placed.
            payButton = Add(NewButton("Pay", Pay), 150, 109, 70);
            approveButton = Add(NewButton("Approve", () => Answer(true)), 230, 109, 80);
            declineButton = Add(NewButton("Decline", () => Answer(false)), 315, 109, 80);
            cancelButton = Add(NewButton("Cancel", () => payment.Cancel()), 400, 109, 75);
            Add(messageLabel, 10, 145, 540);
            Add(statusLabel, 10, 170, 540);
            // Starts with only Pay enabled, since no payment exists yet for Cancel, Approve or
            // Decline to act on.
            SetPaying(false);
        }

        private T Add<T>(T control, int x, int y, int width) where T : Control
        {
            // Keeps the control's default height and sets only position and width.
            control.SetBounds(x, y, width, control.Height);
            Controls.Add(control);
            return control;
        }

        private static Button NewButton(string text, Action click)
        {
            Button button = new Button { Text = text };
            button.Click += (sender, e) => click();
            return button;
        }

        private void Tell(string text)
        {
            statusLabel.Text = text;
        }

        private void Connect()
        {
            string port = portBox.Text.Trim();
            int baudRate;
            // An empty port or a non-numeric baud rate stops here, before any existing connection
            // is dropped.
            if (port.Length == 0 || !int.TryParse(baudBox.Text, out baudRate))
            {
                Tell("Choose the serial port and the baud rate.");
                return;
            }
            // Closes any earlier connection first, so reconnecting to the same port does not find
            // it still open.
            Disconnect();
            try
            {
                // Reads give up after 100 ms instead of blocking indefinitely.
                serialPort = new SerialPort(port, baudRate) { ReadTimeout = 100 };
                serialPort.Open();
                // The port's single stream serves as both input and output.
                SerialStreams streams = new SerialStreams(serialPort.BaseStream, serialPort.BaseStream);
                pinpad = new Pinpad(streams, streams);
                // Describe queries the device, so a pinpad that does not answer fails here and is
                // handled by the catch below.
                deviceLabel.Text = Describe(pinpad);
            }
            catch (Exception e)
            {
                // Undoes whatever part of the connection was made, leaving pinpad and serialPort
                // both null after a failure.
                Disconnect();
                Tell("Cannot connect to " + port + ": " + e.Message);
                return;
            }
            Settings.Default.SerialPort = port;
            Settings.Default.BaudRate = baudBox.Text;
            Settings.Default.Save();
            Tell("Connected.");
        }

        /// <summary>
        /// Calls SysGetDeviceInfo, so it needs an open connection and can throw when the pinpad
        /// does not answer.
        /// </summary>
        internal static string Describe(Pinpad pinpad)
        {
            DeviceInfo info = pinpad.SysGetDeviceInfo();
            return info.ApplicationName + ", " + info.FirmwareName + " " + info.FirmwareVersion + ", serial number "
                + info.DeviceSerialNumber + ", screen " + pinpad.DisplayWidth + "x" + pinpad.DisplayHeight;
        }

        private void Disconnect()
        {
            if (pinpad != null)
            {
                // The pinpad is disposed before the port it uses is closed.
                pinpad.Dispose();
                pinpad = null;
            }
            if (serialPort != null)
            {
                serialPort.Close();
                serialPort = null;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Disconnect();
            base.OnFormClosed(e);
        }

        private void ShowImage()
        {
            if (pinpad == null)
            {
                Tell("Connect to the pinpad first.");
                return;
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp|All files|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // The using block releases the file once the image has been sent.
                    using (Image image = Image.FromFile(dialog.FileName))
                    {
                        Display(pinpad, image, ditherBox.Checked);
                    }
                    Tell("Shown on the pinpad: " + Path.GetFileName(dialog.FileName));
                }
                catch (Exception e)
                {
                    Tell("Cannot show " + Path.GetFileName(dialog.FileName) + ": " + e.Message);
                }
            }
        }

        /// <summary>Shows the image on the pinpad's screen, scaled to it, in black and white.</summary>
        internal static void Display(Pinpad pinpad, Image image, bool dither)
        {
            // This Bitmap constructor stretches the image to the screen's width and height without
            // keeping the aspect ratio. For example, a 640x480 picture on a 320x240 screen is
            // halved in both directions.
            using (Bitmap bitmap = new Bitmap(image, pinpad.DisplayWidth, pinpad.DisplayHeight))
            {
                pinpad.UiDisplayImage(0, 0, bitmap.Width, bitmap.Height, ImageHelper.GetMonochromeData(bitmap, dither));
            }
        }

        private void Pay()
        {
            decimal amount;
            // The upper limit matches Payment's 12-digit amount in cents: 9999999999.99 becomes
            // 999999999999, while 10000000000 would need 13 digits. Parsing follows the current
            // culture's number format.
            if (!decimal.TryParse(amountBox.Text, out amount) || amount < 0 || amount >= 10000000000m)
            {
                Tell("Enter the amount as a number, such as 12.50.");
                return;
            }
            if (pinpad == null)
            {
                Tell("Connect to the pinpad first.");
                return;
            }
            // Both callbacks post their work to the UI thread with BeginInvoke, since controls
            // must be changed from the thread that created them. The online request callback is
            // what enables Approve and Decline.
            Payment current = new Payment(pinpad,
                message => BeginInvoke((Action)(() => messageLabel.Text = "Pinpad: " + MessageText(message))),
                () => BeginInvoke((Action)(() =>
                {
                    Tell("Online authorisation: approve or decline.");
                    approveButton.Enabled = declineButton.Enabled = true;
                })));
            // The worker thread below uses the local current, so it keeps running the payment it
            // started with even if payment is later replaced.
            payment = current;
            SetPaying(true);
            new Thread(() =>
            {
                string outcome;
                try
                {
                    // Blocks this worker thread until the pinpad finishes or Payment's own wait
                    // times out.
                    current.Run(amount);
                    outcome = "Payment approved";
                }
                catch (TransactionException e)
                {
                    // A TransactionException message is shown as it is; any other failure gets a
                    // "Payment failed" prefix below.
                    outcome = e.Message;
                }
                catch (Exception e)
                {
                    outcome = "Payment failed: " + e.Message;
                }
                BeginInvoke((Action)(() =>
                {
                    // Back on the UI thread, the buttons return to the idle state whatever the
                    // outcome.
                    SetPaying(false);
                    Tell(outcome);
                }));
            }) { IsBackground = true }.Start();
        }

        private void Answer(bool approve)
        {
            // Disabling both buttons first means a second click cannot send another answer for the
            // same request.
            approveButton.Enabled = declineButton.Enabled = false;
            payment.Answer(approve);
        }

        private void SetPaying(bool paying)
        {
            payButton.Enabled = !paying;
            cancelButton.Enabled = paying;
            // Approve and Decline are always disabled here; only the online authorisation callback
            // turns them on.
            approveButton.Enabled = declineButton.Enabled = false;
        }

        /// <summary>The name of the pinpad's EMV2_MESSAGE_UI_ constant for a message, such as PRESENT CARD.</summary>
        private static string MessageText(int message)
        {
            // Looks up Pinpad's public fields by reflection; GetValue(null) reads each one as a
            // static value.
            foreach (FieldInfo field in typeof(Pinpad).GetFields())
            {
                if (field.Name.StartsWith("EMV2_MESSAGE_UI_") && (int)field.GetValue(null) == message)
                {
                    // Substring(16) drops the 16-character EMV2_MESSAGE_UI_ prefix, and
                    // underscores become spaces.
                    return field.Name.Substring(16).Replace('_', ' ');
                }
            }
            // An unmatched code falls back to its number, for example "Message 42".
            return "Message " + message;
        }
    }
}
