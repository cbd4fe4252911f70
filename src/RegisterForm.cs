/*
 * Shows a borderless modal dialog that collects a username, a password and its confirmation,
 * checks them locally, and then calls AuthClient.Register against the configured GameUrl on a
 * background task. While the request runs, the register button is disabled. Any validation or
 * server error is written to a single red message label. On success the credentials are copied
 * into RegisteredUsername and RegisteredPassword, DialogResult is set to OK and the form closes,
 * so a caller should read those properties only after an OK result.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelmeVo
{
    internal sealed class RegisterForm : Form
    {
        /// <summary>
        /// Assigned only after the server accepts the registration; until then it stays null.
        /// </summary>
        internal string RegisteredUsername { get; private set; }
        internal string RegisteredPassword { get; private set; }
        private readonly LauncherConfig _config;
        private readonly TextBox _username;
        private readonly TextBox _password;
        private readonly TextBox _confirm;
        private readonly Label _message;
        private readonly ModernButton _register;

        internal RegisterForm(LauncherConfig config)
        {
            _config = config;
            Text = "Đăng ký tài khoản Gunny";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(420, 460);
            BackColor = Theme.BgLogin;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            // With FormBorderStyle.None there is no system frame, so a 1.5-pixel border is painted
            // by hand; Width - 1 and Height - 1 keep the right and bottom edges visible.
            Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen border = new Pen(Theme.BorderInput, 1.5f))
                    e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            };

            Panel title = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Theme.BgTitleBar };
            WindowControlButton close = new WindowControlButton("✕", true) { Dock = DockStyle.Right, Width = 42 };
            // Closing without setting DialogResult is seen by a ShowDialog caller as Cancel.
            close.Click += (s, e) => Close();
            title.Controls.Add(close);
            Controls.Add(title);

            Label heading = LabelOf("TẠO TÀI KHOẢN MỚI", 15f, FontStyle.Bold, Theme.TextWhite);
            heading.Location = new Point(32, 54);
            heading.Size = new Size(350, 32);
            Controls.Add(heading);
            Label sub = LabelOf("Tài khoản sẽ dùng trực tiếp với server Gà Bất Tử.", 9f, FontStyle.Regular, Theme.TextSecondary);
            sub.Location = new Point(34, 88);
            sub.Size = new Size(350, 22);
            Controls.Add(sub);

            // Each field label sits 22 pixels above its text box, for example the label at y 118
            // above the box at y 140.
            AddFieldLabel("TÀI KHOẢN", 118);
            _username = Field(false);
            _username.Location = new Point(34, 140);
            Controls.Add(_username);
            AddFieldLabel("MẬT KHẨU", 188);
            _password = Field(true);
            _password.Location = new Point(34, 210);
            Controls.Add(_password);
            AddFieldLabel("NHẬP LẠI MẬT KHẨU", 258);
            _confirm = Field(true);
            _confirm.Location = new Point(34, 280);
            Controls.Add(_confirm);

            _register = new ModernButton(ModernButton.ButtonVariant.Primary);
            _register.Text = "ĐĂNG KÝ";
            _register.Location = new Point(34, 335);
            _register.Size = new Size(352, 48);
            _register.Click += RegisterClicked;
            Controls.Add(_register);

            // The empty label at the bottom is reused for every validation and server message.
            _message = LabelOf("", 8.5f, FontStyle.Regular, Theme.OfflineRed);
            _message.Location = new Point(34, 395);
            _message.Size = new Size(352, 24);
            Controls.Add(_message);
            // Pressing Enter in any field triggers RegisterClicked.
            AcceptButton = _register;
        }

        private void AddFieldLabel(string text, int y)
        {
            Label label = LabelOf(text, 8.5f, FontStyle.Bold, Theme.TextSecondary);
            label.Location = new Point(34, y);
            label.Size = new Size(250, 20);
            Controls.Add(label);
        }

        /// <summary>
        /// Password fields mask their input and allow 64 characters, while the username field
        /// allows 32.
        /// </summary>
        private static TextBox Field(bool password)
        {
            return new TextBox
            {
                Size = new Size(352, 36),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.BgInput,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11.5f),
                UseSystemPasswordChar = password,
                MaxLength = password ? 64 : 32
            };
        }

        private static Label LabelOf(string text, float size, FontStyle style, Color color)
        {
            return new Label { Text = text, Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent };
        }

        /// <summary>
        /// Because this is an async void event handler, every exception is caught inside it so none
        /// escapes to the message loop.
        /// </summary>
        private async void RegisterClicked(object sender, EventArgs e)
        {
            // Only the username is trimmed, so spaces in the password count toward its length and
            // must match the confirmation exactly.
            string username = _username.Text.Trim();
            string password = _password.Text;
            // Length is checked before the match, so "ab" with "secret1" in both password boxes
            // gets the length message.
            if (username.Length < 3 || password.Length < 6)
            {
                _message.Text = "Tài khoản từ 3 ký tự, mật khẩu từ 6 ký tự.";
                return;
            }
            // An ordinal comparison, so letter case and culture make a difference.
            if (!string.Equals(password, _confirm.Text, StringComparison.Ordinal))
            {
                _message.Text = "Hai lần nhập mật khẩu không giống nhau.";
                return;
            }
            // Disabling the button stops repeat submissions while the request is in flight.
            _register.Enabled = false;
            _register.Text = "ĐANG TẠO...";
            _message.Text = "";
            try
            {
                // The blocking Register call runs on the thread pool, and await resumes on the UI
                // context so the controls can be updated afterwards.
                bool ok = await Task.Factory.StartNew(() => AuthClient.Register(_config.GameUrl, username, password));
                // A false result leaves the form open so the user can try another name.
                if (!ok)
                {
                    _message.Text = "Không tạo được. Tài khoản có thể đã tồn tại.";
                    return;
                }
                RegisteredUsername = username;
                RegisteredPassword = password;
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // A WebException gets a fixed connection message, and any other exception shows
                // its own Message.
                _message.Text = ex is WebException ? "Không kết nối được máy chủ." : ex.Message;
            }
            finally
            {
                // This runs on every path, including after a successful Close.
                _register.Enabled = true;
                _register.Text = "ĐĂNG KÝ";
            }
        }
    }
}
