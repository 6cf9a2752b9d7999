using System.Drawing;
using System.Net;
using System.Windows.Forms;
using DorteRa.Revit.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorteRa.Revit
{
    /// <summary>
    /// The chat window: one modeless instance per Revit session, built in code. It owns the
    /// ModelBridge, shows the conversation and the account, and edits the settings. Closing it
    /// only hides it, so the conversation is still there when the ribbon button opens it again.
    /// </summary>
    public class ChatWindow : Form
    {
        /// <summary>
        /// Replaced only when null or disposed. A user close only hides the window, so the same
        /// instance is reused until some other kind of close disposes it.
        /// </summary>
        public static ChatWindow Instance { get; private set; }

        // Public so the start test can type, send and read what is shown.
        public readonly TextBox Transcript = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        public readonly TextBox Input = new TextBox { Multiline = true, Dock = DockStyle.Fill };
        public readonly Button SendButton = new Button { Text = "Send", Dock = DockStyle.Right };
        public readonly Button AccountButton = new Button { Text = "Sign in", AutoSize = true };

        private readonly Label _account = new Label { AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 20 };
        private readonly List<JObject> _attachments = new List<JObject>();
        private readonly ModelBridge _bridge;
        private bool _thinking;

        /// <summary>Opens the window, or brings the open one to the front. Call on Revit's main thread.</summary>
        public static void Open()
        {
            if (Instance == null || Instance.IsDisposed) Instance = new ChatWindow();
            Instance.Show();
            // Show does not restore a minimized window, so that is done here before Activate.
            if (Instance.WindowState == FormWindowState.Minimized) Instance.WindowState = FormWindowState.Normal;
            Instance.Activate();
        }

        private ChatWindow()
        {
            Text = "DorteRa";
            Size = new Size(460, 640);
            StartPosition = FormStartPosition.CenterScreen;

            // ── layout ───────────────────────────────────────────
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
            var clear = new Button { Text = "Clear", AutoSize = true };
            var settings = new Button { Text = "Settings", AutoSize = true };
            top.Controls.AddRange(new Control[] { _account, AccountButton, clear, settings });

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64 };
            var attach = new Button { Text = "Attach", Dock = DockStyle.Right };
            bottom.Controls.AddRange(new Control[] { Input, attach, SendButton });

            // Docking runs from the last control added, so the transcript fills what is left.
            Controls.AddRange(new Control[] { Transcript, top, _status, bottom });
            // Typing goes to Input as soon as the window opens.
            ActiveControl = Input;

            SendButton.Click += (s, e) => Send();
            Input.KeyDown += (s, e) =>
            {
                // Plain Enter sends. Shift+Enter falls through and inserts a line break.
                // Suppressing the key keeps the newline out of Input.
                if (e.KeyCode != Keys.Enter || e.Shift) return;
                e.SuppressKeyPress = true;
                Send();
            };
            attach.Click += (s, e) => Attach();
            // Only the bridge history and the transcript are cleared. Pending attachments stay.
            clear.Click += (s, e) => { _bridge.ClearHistory(); Transcript.Clear(); };
            settings.Click += (s, e) => EditSettings();
            AccountButton.Click += (s, e) =>
            {
                // One button serves three states. Signed in signs out, polling cancels, and
                // anything else starts a sign-in.
                if (App.Auth.State == AuthState.SignedIn) App.Auth.SignOut();
                else if (App.Auth.State == AuthState.Polling) App.Auth.CancelSignIn();
                else App.Auth.StartSignIn();
            };

            // ── bridge ───────────────────────────────────────────
            // Made on this (UI) thread, whose WinForms context the bridge keeps for its callbacks.
            _bridge = new ModelBridge(App.Registry)
            {
                OnAssistantMessage = text => Append("DorteRa: " + text),
                OnToolResult = (name, ok, summary) => Append((ok ? "  ✓ " : "  ✗ ") + name + ": " + summary),
                OnThinking = on => { _thinking = on; ShowStatus(); },
                OnRenderPreview = ShowRender,
            };
            // Must come after the bridge is made, since it calls SetSettings. It must also come
            // after all controls are added, since Colour reaches only the controls present now.
            ApplySettings();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // AuthManager reports from background threads; the handle exists from here on.
            App.Auth.OnAuthStateChanged += (state, email) => OnUi(() => ShowAuth(state, email));
            App.Auth.OnAuthError += message => OnUi(() => Append("⚠ " + message));
            // Shows the current state, since changes raised before this point were not seen.
            ShowAuth(App.Auth.State, App.Auth.UserEmail);
        }

        private void OnUi(Action action)
        {
            // Drops the action when there is no handle or the window is disposed, rather than
            // calling BeginInvoke then.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close becomes Hide. Other reasons still close and dispose the window,
            // and Open then builds a new one with an empty transcript.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            base.OnFormClosing(e);
        }

        // ── chat ─────────────────────────────────────────────────

        private void Send()
        {
            var text = Input.Text.Trim();
            // Attachments alone are enough to send, and the text may then be empty.
            if (text.Length == 0 && _attachments.Count == 0) return;
            Append("You: " + text + (_attachments.Count > 0 ? " [" + _attachments.Count + " attached]" : ""));
            if (_attachments.Count > 0) _bridge.SendMessageWithAttachments(text, new JArray(_attachments));
            else _bridge.SendMessage(text);
            // The list is emptied after it is handed to the bridge, so the next message starts
            // with no attachments.
            _attachments.Clear();
            Input.Clear();
            ShowStatus();
        }

        private void Attach()
        {
            using (var dlg = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Images and PDFs|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.pdf",
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                foreach (var file in dlg.FileNames)
                {
                    var ext = Path.GetExtension(file).ToLowerInvariant().TrimStart('.');
                    // The media type comes from the extension. "Plan.JPG" gives "image/jpeg",
                    // "a.webp" gives "image/webp" and "b.pdf" gives "application/pdf".
                    var type = ext == "pdf" ? "application/pdf" : "image/" + (ext == "jpg" ? "jpeg" : ext);
                    // The whole file is read and held as base64, about 4/3 of its size, until it
                    // is sent.
                    _attachments.Add(new JObject { ["media_type"] = type, ["data"] = Convert.ToBase64String(File.ReadAllBytes(file)) });
                }
            }
            ShowStatus();
        }

        /// <summary>
        /// A blank line separates entries.
        /// </summary>
        private void Append(string line) => Transcript.AppendText(line + Environment.NewLine + Environment.NewLine);

        private void ShowStatus() =>
            _status.Text = (_thinking ? "Thinking…  " : "") + (_attachments.Count > 0 ? _attachments.Count + " file(s) attached" : "");

        // ── account ──────────────────────────────────────────────

        private void ShowAuth(AuthState state, string email)
        {
            // Any state but signed in passes "", so the bridge drops the token on sign-out or
            // cancel.
            _bridge.SetAccessToken(state == AuthState.SignedIn ? App.Auth.AccessToken : "");
            _account.Text = state == AuthState.SignedIn ? email : state == AuthState.Polling ? "Signing in…" : "Not signed in";
            AccountButton.Text = state == AuthState.SignedIn ? "Sign out" : state == AuthState.Polling ? "Cancel" : "Sign in";
        }

        // ── settings ─────────────────────────────────────────────

        private void EditSettings()
        {
            var box = new TextBox
            {
                Multiline = true, AcceptsReturn = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 9),
                Text = JObject.Parse(LocalStorage.SettingsToJson()).ToString(Formatting.Indented).Replace("\n", Environment.NewLine),
            };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel });
            buttons.Controls.Add(new Button { Text = "Save", DialogResult = DialogResult.OK });
            using (var dlg = new Form { Text = "DorteRa settings", Size = new Size(480, 360), StartPosition = FormStartPosition.CenterParent })
            {
                dlg.Controls.AddRange(new Control[] { box, buttons });
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            // Checked before saving, so malformed JSON never reaches LocalStorage. In that case
            // the edited text is not kept.
            try { JObject.Parse(box.Text); }
            catch (JsonException ex) { MessageBox.Show(this, "Not saved: " + ex.Message, "DorteRa settings"); return; }
            LocalStorage.SaveSettingsFromJson(box.Text);
            // Reapplied at once, so the provider, keys and dark mode take effect without reopening
            // the window.
            ApplySettings();
        }

        private void ApplySettings()
        {
            var s = LocalStorage.LoadSettings();
            _bridge.SetSettings(s.Provider, s.Model, s.AnthropicApiKey, s.OpenaiApiKey, s.ProxyUrl);
            Colour(this, s.DarkMode);
        }

        private static void Colour(Control c, bool dark)
        {
            // In dark mode, text boxes get a lighter grey (45,45,48) than other controls
            // (30,30,30). Children are coloured recursively.
            bool box = c is TextBox;
            c.BackColor = dark ? (box ? Color.FromArgb(45, 45, 48) : Color.FromArgb(30, 30, 30))
                               : (box ? SystemColors.Window : SystemColors.Control);
            c.ForeColor = dark ? Color.Gainsboro : SystemColors.ControlText;
            foreach (Control child in c.Controls) Colour(child, dark);
        }

        // ── render preview ───────────────────────────────────────

        private async void ShowRender(string jobId, string imageUrl)
        {
            var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
            var win = new Form { Text = "Render " + jobId, Size = new Size(640, 480) };
            win.Controls.Add(picture);
            // Shown before the download starts, so the window stays empty until the image arrives.
            win.Show(this);
            try
            {
                using (var web = new WebClient())
                    picture.Image = Image.FromStream(new MemoryStream(await web.DownloadDataTaskAsync(imageUrl)));
            }
            catch (Exception ex) { win.Text = "Render " + jobId + ": " + ex.Message; }
        }
    }
}
