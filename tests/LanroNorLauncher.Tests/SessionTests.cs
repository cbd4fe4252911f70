using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelmeVo.Tests
{
    public class SessionTests
    {
        private static GameSession Session(string name, string seconds)
        {
            Process process = Process.Start(new ProcessStartInfo("sleep", seconds) { UseShellExecute = false });
            return new GameSession { Username = name, Process = process, StartedAt = DateTime.Now };
        }

        private static ModernButton Button(LauncherForm form, string text)
        {
            return Harness.Find<ModernButton>(form, b => b.Text.EndsWith(text));
        }

        [Fact]
        public void RefreshDropsExitedSessionsAndKeepsTheSelection()
        {
            GameSession live = Session("alive", "30"), gone = Session("gone", "0");
            gone.Process.WaitForExit();
            try
            {
                using (LauncherForm form = Harness.ShowLauncher())
                {
                    ModernListBox list = Harness.Get<ModernListBox>(form, "_sessionList");
                    Harness.Get<List<GameSession>>(form, "_sessions").AddRange(new[] { gone, live });
                    list.Items.AddRange(new object[] { gone, live });
                    list.SelectedItem = live;
                    Harness.Call(form, "RefreshSessions");
                    Assert.Equal(new object[] { live }, list.Items.Cast<object>());
                    Assert.Same(live, list.SelectedItem);
                    Assert.Equal("1 phiên online", Harness.Get<Label>(form, "_sessionSummary").Text);
                    Assert.Equal("+  MỞ THÊM TÀI KHOẢN", Harness.Get<ModernButton>(form, "_loginButton").Text);
                    Assert.Null(Harness.Find<Label>(list, l => l.Visible));
                }
            }
            finally { live.Process.Kill(); }
        }

        [Fact]
        public void CloseAsksThenEndsTheSessionsProcess()
        {
            GameSession live = Session("player", "30");
            using (LauncherForm form = Harness.ShowLauncher())
            {
                Harness.Get<List<GameSession>>(form, "_sessions").Add(live);
                Harness.Call(form, "RefreshSessions");
                Harness.Get<ModernListBox>(form, "_sessionList").SelectedIndex = 0;
                using (Harness.AnswerMessageBox(DialogResult.Yes))
                    Button(form, "ĐÓNG").PerformClick();
                Assert.Equal("Đã gửi yêu cầu đóng phiên player.", Harness.Get<Label>(form, "_messageText").Text);
                Assert.True(live.Process.WaitForExit(5000));
            }
        }

        [Fact]
        public void CacheIsKeptWhileASessionRunsThenCleared()
        {
            string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia", "Flash Player", "#SharedObjects");
            Directory.CreateDirectory(Path.Combine(shared, "game"));
            GameSession live = Session("player", "30");
            using (LauncherForm form = Harness.ShowLauncher())
            {
                List<GameSession> sessions = Harness.Get<List<GameSession>>(form, "_sessions");
                sessions.Add(live);
                using (Harness.AnswerMessageBox(DialogResult.OK))
                    Button(form, "CACHE").PerformClick();
                Assert.True(Directory.Exists(shared));

                live.Process.Kill();
                live.Process.WaitForExit();
                Harness.Call(form, "RefreshSessions");
                using (Harness.AnswerMessageBox(DialogResult.Yes))
                    Button(form, "CACHE").PerformClick();
                Assert.False(Directory.Exists(shared));
                Assert.Equal("Đã dọn sạch cache Flash thành công.", Harness.Get<Label>(form, "_messageText").Text);
            }
        }
    }
}
