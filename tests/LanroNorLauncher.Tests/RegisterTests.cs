using System.Windows.Forms;
using Xunit;

namespace TelmeVo.Tests
{
    public class RegisterTests
    {
        private static void Fill(Form dialog, string username, string password, string confirm)
        {
            Harness.Get<TextBox>(dialog, "_username").Text = username;
            Harness.Get<TextBox>(dialog, "_password").Text = password;
            Harness.Get<TextBox>(dialog, "_confirm").Text = confirm;
            Harness.Get<ModernButton>(dialog, "_register").PerformClick();
        }

        [Fact]
        public void RegisterFormChecksItsFieldsAndTheServersAnswer()
        {
            string taken = Harness.NewAccount("secret1");
            using (RegisterForm dialog = new RegisterForm(LauncherConfig.Load()))
            {
                dialog.Show();
                Label message = Harness.Get<Label>(dialog, "_message");
                Fill(dialog, "  ab  ", "secret1", "secret1");
                Assert.Equal("Tài khoản từ 3 ký tự, mật khẩu từ 6 ký tự.", message.Text);
                Fill(dialog, "abc", "12345", "12345");
                Assert.Equal("Tài khoản từ 3 ký tự, mật khẩu từ 6 ký tự.", message.Text);
                Fill(dialog, "abc", "secret1", "Secret1");
                Assert.Equal("Hai lần nhập mật khẩu không giống nhau.", message.Text);
                Fill(dialog, taken, "secret1", "secret1");
                Assert.True(Harness.Until(() => message.Text == "Không tạo được. Tài khoản có thể đã tồn tại."), message.Text);
                Assert.True(Harness.Get<ModernButton>(dialog, "_register").Enabled);
                Assert.Null(dialog.RegisteredUsername);
            }
        }

        [Fact]
        public void RegisterPillOpensTheDialogAndFillsTheLoginFields()
        {
            string name = Harness.NewAccount();
            using (LauncherForm form = Harness.ShowLauncher())
            {
                bool filled = false;
                using (Harness.Answer("RegisterForm", dialog => { if (!filled) { filled = true; Fill(dialog, name, "secret1", "secret1"); } }))
                    Harness.Click(Harness.Find<ModernPillLink>(form, p => true));
                Assert.Equal(name, Harness.Get<ComboBox>(form, "_username").Text);
                Assert.Equal("secret1", Harness.Get<TextBox>(form, "_password").Text);
                Assert.Contains(name, Harness.Get<Label>(form, "_messageText").Text);
                Assert.Equal("http://127.0.0.1:" + Harness.Port + "/flash/Loading.swf?user=" + name,
                    AuthClient.Authenticate(Harness.GameUrl, name, "secret1").Split('&')[0]);
            }
        }
    }
}
