/*
 * Windows Forms panel for the upload options. The constructor builds the controls, and each
 * control's change handler copies its value into the matching property. GetSettings writes those
 * properties to a Settings XML element. SetSettings reads them back, then pushes them into the
 * controls. ApiUrl picks the endpoint from UseProxyBypass.
 */
using System.Windows.Forms;
using System.Xml;
using System.Drawing;

namespace LiveSplit.Analytics
{
    /// <summary>
    /// Holds a segment's name, best and average times, and a list of times.
    /// </summary>
    internal class SegmentData
    {
        public string Name { get; set; }
        public double BestTime { get; set; }
        public double AvgTime { get; set; }
        public System.Collections.Generic.List<double> TodayTimes { get; set; }
    }

    public class AnalyticsSettings : UserControl
    {
        private const string DEFAULT_API_URL = "https://uploads.example/upload_component.php";
        private const string PROXY_API_URL = "https://relay.example/resend/in.php";

        private TextBox txtApiKey;
        private CheckBox chkAutoUpload;
        private CheckBox chkUseProxyBypass;
        private CheckBox chkEnableLogging;
        private ComboBox cboTimePrecision;
        private Label lblTimePrecision;
        private LinkLabel linkApiKey;
        private Label lblInfo;

        public string ApiKey { get; set; } = "";
        public bool AutoUpload { get; set; } = true;
        public bool UseProxyBypass { get; set; }
        public bool EnableLogging { get; set; } = true;
        /// <summary>
        /// -1 means Auto; 0 to 3 map to combo entries 1 to 4, seconds through milliseconds.
        /// </summary>
        public int TimePrecision { get; set; } = -1;

        // Upload endpoint; the proxy server is used when the bypass option is enabled.
        // LSS_API_URL and LSS_PROXY_API_URL, when set, point them elsewhere (e.g. at a local server).
        public string ApiUrl => UseProxyBypass
            ? System.Environment.GetEnvironmentVariable("LSS_PROXY_API_URL") ?? PROXY_API_URL
            : System.Environment.GetEnvironmentVariable("LSS_API_URL") ?? DEFAULT_API_URL;

        public AnalyticsSettings()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.BackColor = Color.Transparent;
            this.Padding = new Padding(10);

            Label header = new Label
            {
                Text = "LSS Auto-Upload",
                Location = new Point(10, 10),
                AutoSize = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 45, 48)
            };
            this.Controls.Add(header);

            Label lblApiKey = new Label
            {
                Text = "API Key:",
                Location = new Point(10, 45),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F)
            };
            this.Controls.Add(lblApiKey);

            txtApiKey = new TextBox
            {
                Location = new Point(10, 65),
                Width = 450,
                Font = new Font("Consolas", 9F),
                UseSystemPasswordChar = true
            };
            txtApiKey.TextChanged += (s, e) => ApiKey = txtApiKey.Text;
            this.Controls.Add(txtApiKey);

            chkAutoUpload = new CheckBox
            {
                Text = "Automatically upload after each run",
                Location = new Point(10, 100),
                AutoSize = true,
                Checked = true,
                Font = new Font("Segoe UI", 9F)
            };
            chkAutoUpload.CheckedChanged += (s, e) => AutoUpload = chkAutoUpload.Checked;
            this.Controls.Add(chkAutoUpload);

            chkUseProxyBypass = new CheckBox
            {
                Text = "Bypass local internet restrictions (use proxy server)",
                Location = new Point(10, 125),
                AutoSize = true,
                Checked = false,
                Font = new Font("Segoe UI", 9F)
            };
            chkUseProxyBypass.CheckedChanged += (s, e) => UseProxyBypass = chkUseProxyBypass.Checked;
            this.Controls.Add(chkUseProxyBypass);

            chkEnableLogging = new CheckBox
            {
                Text = "Enable debug logging",
                Location = new Point(10, 150),
                AutoSize = true,
                Checked = true,
                Font = new Font("Segoe UI", 9F)
            };
            chkEnableLogging.CheckedChanged += (s, e) => EnableLogging = chkEnableLogging.Checked;
            this.Controls.Add(chkEnableLogging);

            // Time precision selector
            lblTimePrecision = new Label
            {
                Text = "Time precision:",
                Location = new Point(10, 180),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F)
            };
            this.Controls.Add(lblTimePrecision);

            cboTimePrecision = new ComboBox
            {
                Location = new Point(110, 177),
                Width = 250,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F)
            };
            cboTimePrecision.Items.AddRange(new object[] {
                "Auto (match LiveSplit Timer)",
                "Seconds (M:SS)",
                "Tenths (M:SS.t)",
                "Hundredths (M:SS.cc)",
                "Milliseconds (M:SS.mmm)"
            });
            cboTimePrecision.SelectedIndex = 0;
            cboTimePrecision.SelectedIndexChanged += (s, e) =>
            {
                TimePrecision = cboTimePrecision.SelectedIndex == 0 ? -1 : cboTimePrecision.SelectedIndex - 1;
            };
            this.Controls.Add(cboTimePrecision);

            lblInfo = new Label
            {
                Text = "✅ Runs will auto-upload to uploads.example after each attempt",
                Location = new Point(10, 215),
                Width = 450,
                Height = 40,
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.Green
            };
            this.Controls.Add(lblInfo);

            linkApiKey = new LinkLabel
            {
                Text = "Get your API key from: uploads.example/settings.php",
                Location = new Point(10, 255),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F)
            };
            linkApiKey.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start("https://uploads.example/settings.php?tab=api");
                }
                catch { }
            };
            this.Controls.Add(linkApiKey);

            LinkLabel linkDiscord = new LinkLabel
            {
                Text = "Join our Discord",
                Location = new Point(10, 280),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F)
            };
            linkDiscord.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start("https://discord.gg/INVITE_CODE");
                }
                catch { }
            };
            this.Controls.Add(linkDiscord);

            Label lblVersion = new Label
            {
                Text = "v1.0.10 Beta",
                Location = new Point(10, 310),
                AutoSize = true,
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.Gray
            };
            this.Controls.Add(lblVersion);

            this.Size = new Size(480, 340);
            this.ResumeLayout();
        }

        /// <summary>
        /// Booleans are written with bool.ToString, giving "True" or "False", which is the casing
        /// SetSettings compares against.
        /// </summary>
        public XmlNode GetSettings(XmlDocument document)
        {
            XmlElement settingsElement = document.CreateElement("Settings");

            XmlElement apiKeyElement = document.CreateElement("ApiKey");
            apiKeyElement.InnerText = ApiKey ?? "";
            settingsElement.AppendChild(apiKeyElement);

            XmlElement autoUploadElement = document.CreateElement("AutoUpload");
            autoUploadElement.InnerText = AutoUpload.ToString();
            settingsElement.AppendChild(autoUploadElement);

            XmlElement proxyElement = document.CreateElement("UseProxyBypass");
            proxyElement.InnerText = UseProxyBypass.ToString();
            settingsElement.AppendChild(proxyElement);

            XmlElement loggingElement = document.CreateElement("EnableLogging");
            loggingElement.InnerText = EnableLogging.ToString();
            settingsElement.AppendChild(loggingElement);

            XmlElement precisionElement = document.CreateElement("TimePrecision");
            precisionElement.InnerText = TimePrecision.ToString();
            settingsElement.AppendChild(precisionElement);

            return settingsElement;
        }

        public void SetSettings(XmlNode settings)
        {
            ApiKey = settings["ApiKey"]?.InnerText ?? "";
            // A missing element gives null, which is not "False", so AutoUpload and EnableLogging
            // default to true. The match is case-sensitive, so "false" also counts as true.
            AutoUpload = settings["AutoUpload"]?.InnerText != "False";
            // Only an exact "True" enables the proxy, so a missing element leaves it off.
            UseProxyBypass = settings["UseProxyBypass"]?.InnerText == "True";
            EnableLogging = settings["EnableLogging"]?.InnerText != "False";

            // A missing, non-numeric or out-of-range value keeps the current TimePrecision instead
            // of resetting it.
            if (settings["TimePrecision"] != null &&
                int.TryParse(settings["TimePrecision"].InnerText, out int precision) &&
                precision >= -1 && precision <= 3)
            {
                TimePrecision = precision;
            }

            // Properties are set first; assigning the controls then fires their handlers, which
            // write the same values back.
            txtApiKey.Text = ApiKey;
            chkAutoUpload.Checked = AutoUpload;
            chkUseProxyBypass.Checked = UseProxyBypass;
            chkEnableLogging.Checked = EnableLogging;
            // Reverses the combo mapping: for example, precision 2 selects index 3, Hundredths.
            cboTimePrecision.SelectedIndex = TimePrecision == -1 ? 0 : TimePrecision + 1;
        }
    }
}
