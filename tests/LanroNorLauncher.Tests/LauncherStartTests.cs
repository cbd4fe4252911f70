using System.Windows.Forms;
using Xunit;

namespace TelmeVo.Tests
{
    public class LauncherStartTests
    {
        [Fact]
        public void StartsFromLauncherIniAndFindsTheServerOnline()
        {
            using (LauncherForm form = Harness.ShowLauncher())
            {
                Label status = Harness.Get<Label>(form, "_status");
                Assert.True(Harness.Until(() => status.Text == "●  MÁY CHỦ HOẠT ĐỘNG TỐT"), status.Text);
                Assert.Equal(Theme.OnlineGreen, status.ForeColor);
                Assert.Equal(Theme.OnlineGreen, Harness.Get<Label>(form, "_titleStatus").ForeColor);
                Assert.NotNull(Harness.Find<Label>(Harness.Get<Panel>(form, "_titleBar"), l => l.Text == "Gà Bất Tử"));
                Assert.Equal("0 phiên online", Harness.Get<Label>(form, "_sessionSummary").Text);
                Assert.NotNull(Harness.Find<Label>(Harness.Get<ModernListBox>(form, "_sessionList"), l => l.Visible && l.Text.Length > 0));
            }
        }

        [Fact]
        public void ServerCheckButtonReportsTheLatestVersion()
        {
            using (LauncherForm form = Harness.ShowLauncher())
            {
                Label message = Harness.Get<Label>(form, "_messageText");
                Harness.Find<ModernButton>(form, b => b.Text == "KIỂM TRA MÁY CHỦ").PerformClick();
                Assert.True(Harness.Until(() => message.Text == "Bạn đang dùng bản launcher mới nhất (v2.5.0.0)."), message.Text);
            }
        }

        [Fact]
        public void UnreachableServerTurnsTheStatusRedAndLoginSaysSo()
        {
            LauncherConfig config = new LauncherConfig { GameUrl = "http://127.0.0.1:9/choi-game/play.aspx" };
            using (LauncherForm form = Harness.ShowLauncher(config))
            {
                Label status = Harness.Get<Label>(form, "_status");
                Assert.True(Harness.Until(() => status.Text == "●  KHÔNG KẾT NỐI ĐƯỢC MÁY CHỦ"), status.Text);
                Assert.Equal(Theme.OfflineRed, Harness.Get<Label>(form, "_titleStatus").ForeColor);

                Label message = Harness.Get<Label>(form, "_messageText");
                LoginTests.Login(form, "carol", "pw12345", false);
                Assert.True(Harness.Until(() => message.Text == "Không kết nối được máy chủ. Hãy kiểm tra IIS và các server service."), message.Text);
            }
        }

        [Fact]
        public void EyeShowsAndHidesThePassword()
        {
            using (LauncherForm form = Harness.ShowLauncher())
            {
                TextBox password = Harness.Get<TextBox>(form, "_password");
                Label eye = Harness.Find<Label>(password.Parent, l => l.Cursor == Cursors.Hand);
                Harness.Click(eye);
                Assert.False(password.UseSystemPasswordChar);
                Assert.Equal(Theme.GoldPrimary, eye.ForeColor);
                Harness.Click(eye);
                Assert.True(password.UseSystemPasswordChar);
                Assert.Equal(Theme.TextMuted, eye.ForeColor);
            }
        }

        [Fact]
        public void CloseButtonClosesTheWindowAndStopsTheTimer()
        {
            // Minimising needs a window manager, which Xvfb alone does not have.
            LauncherForm form = Harness.ShowLauncher();
            Harness.Find<WindowControlButton>(Harness.Get<Panel>(form, "_titleBar"), b => b.Left > 0).PerformClick();
            Assert.True(form.IsDisposed);
            Assert.False(Harness.Get<Timer>(form, "_sessionTimer").Enabled);
        }
    }
}
