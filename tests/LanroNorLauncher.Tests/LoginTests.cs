using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TelmeVo.Tests
{
    public class LoginTests
    {
        internal static void Login(LauncherForm form, string username, string password, bool remember)
        {
            Harness.Get<ComboBox>(form, "_username").Text = username;
            Harness.Get<TextBox>(form, "_password").Text = password;
            Harness.Get<CheckBox>(form, "_remember").Checked = remember;
            Harness.Get<ModernButton>(form, "_loginButton").PerformClick();
        }

        [Fact]
        public void NameUnderThreeCharactersIsRefused()
        {
            using (LauncherForm form = Harness.ShowLauncher())
            {
                Login(form, "ab", "secret", false);
                Assert.Equal("Tài khoản và mật khẩu phải có ít nhất 3 ký tự.", Harness.Get<Label>(form, "_messageText").Text);
                Assert.True(Harness.Get<ModernButton>(form, "_loginButton").Enabled);
            }
        }

        [Fact]
        public void WrongPasswordShowsTheServersReason()
        {
            string name = Harness.NewAccount("secret1");
            using (LauncherForm form = Harness.ShowLauncher())
            {
                Label message = Harness.Get<Label>(form, "_messageText");
                Login(form, name, "wrong", false);
                Assert.True(Harness.Until(() => message.Text == "Sai mật khẩu."), message.Text);
                Assert.Empty(Harness.Get<List<GameSession>>(form, "_sessions"));
            }
        }

        [Fact]
        public void ForgettingASavedAccountSelectsTheNextOne()
        {
            string kept = Harness.NewAccount(), forgotten = Harness.NewAccount();
            AccountVault.Save(kept, "kept12");
            AccountVault.Save(forgotten, "gone12");
            using (LauncherForm form = Harness.ShowLauncher())
            {
                ComboBox username = Harness.Get<ComboBox>(form, "_username");
                Assert.Equal(forgotten, username.Text);
                LinkLabel link = Harness.Find<LinkLabel>(form, l => l.Text == "Xóa tài khoản này");
                using (Harness.AnswerMessageBox(DialogResult.Yes))
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                Assert.DoesNotContain(AccountVault.Load(), a => a.Username == forgotten);
                Assert.DoesNotContain(username.Items.Cast<SavedAccount>(), a => a.Username == forgotten);
                Assert.Equal(kept, (username.SelectedItem as SavedAccount).Username);
                Assert.Equal("kept12", Harness.Get<TextBox>(form, "_password").Text);
            }
            AccountVault.Remove(kept);
        }

        [Fact]
        public void LoginStartsAFlashSessionAndRemembersTheAccount()
        {
            string name = Harness.NewAccount("secret1");
            List<GameSession> sessions = null;
            try
            {
                using (LauncherForm form = Harness.ShowLauncher())
                {
                    sessions = Harness.Get<List<GameSession>>(form, "_sessions");
                    ModernListBox list = Harness.Get<ModernListBox>(form, "_sessionList");
                    Login(form, name, "secret1", true);
                    // Enter while that login still runs, with its button disabled, starts no second one.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { new KeyEventArgs(Keys.Return) });
                    Assert.True(Harness.Until(() => list.Items.Count == 1), Harness.Get<Label>(form, "_messageText").Text);
                    Assert.False(Harness.Until(() => sessions.Count > 1, 1500));
                    Assert.StartsWith("●  " + name + "   (", list.Items[0].ToString());
                    Assert.Equal("1 phiên online", Harness.Get<Label>(form, "_sessionSummary").Text);
                    Assert.Equal("+  MỞ THÊM TÀI KHOẢN", Harness.Get<ModernButton>(form, "_loginButton").Text);
                    Assert.Contains(AccountVault.Load(), a => a.Username == name && a.Password == "secret1");
                }

                using (LauncherForm form = Harness.ShowLauncher())
                {
                    // The saved account is chosen at start, which fills its password and ticks Remember.
                    Assert.Equal(name, (Harness.Get<ComboBox>(form, "_username").SelectedItem as SavedAccount).Username);
                    Assert.Equal("secret1", Harness.Get<TextBox>(form, "_password").Text);
                    Assert.True(Harness.Get<CheckBox>(form, "_remember").Checked);

                    // A second session beside the first; with Remember unticked the account is forgotten.
                    List<GameSession> second = Harness.Get<List<GameSession>>(form, "_sessions");
                    Login(form, name, "secret1", false);
                    Assert.True(Harness.Until(() => second.Count == 1));
                    sessions.AddRange(second);
                    Assert.DoesNotContain(AccountVault.Load(), a => a.Username == name);
                }
            }
            finally
            {
                foreach (GameSession session in sessions ?? new List<GameSession>())
                    try { session.Process.Kill(); } catch { }
            }
        }
    }
}
