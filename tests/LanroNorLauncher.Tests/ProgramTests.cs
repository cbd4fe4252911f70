using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace TelmeVo.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SelfTestPassesAgainstTheStandIns()
        {
            Assert.Equal(0, Harness.RunLauncher("--self-test"));
            string log = File.ReadAllText(Path.Combine(Harness.BinDir, "self-test.log"));
            Assert.Contains("[2/5] Web endpoint: OK", log);
            Assert.Contains("[3/5] Flash resource: OK", log);
            Assert.Contains("[4/5] Flash runtime extracted", log);
            Assert.Contains("[5/5] Update endpoint: OK (v2.5, HasUpdate=False)", log);
        }

        [Fact]
        public void SelfTestGoesOnWhenTheServerIsUnreachable()
        {
            string ini = Path.Combine(Harness.BinDir, "launcher.ini");
            string saved = File.ReadAllText(ini);
            try
            {
                File.WriteAllText(ini, "GameUrl=http://127.0.0.1:9/choi-game/play.aspx\n");
                Assert.Equal(0, Harness.RunLauncher("--self-test"));
                string log = File.ReadAllText(Path.Combine(Harness.BinDir, "self-test.log"));
                Assert.Contains("[2/5] Web endpoint: FAILED", log);
                Assert.Contains("[5/5] Update endpoint: OFFLINE/NONE", log);
            }
            finally
            {
                File.WriteAllText(ini, saved);
            }
        }

        [Fact]
        public void PreviewDrawsTheWindowIntoAPng()
        {
            string path = Path.Combine(Harness.Home, "shot.png");
            Assert.Equal(0, Harness.RunLauncher("--preview=" + path));
            using (Image image = Image.FromFile(path))
                Assert.Equal(new Size(980, 590), image.Size);
        }

        [Fact]
        public void AnExceptionOutOfRunIsWrittenToTheCrashLog()
        {
            string log = Path.Combine(Harness.BinDir, "launcher_crash.log");
            File.Delete(log);
            Harness.RunLauncher("--preview=" + Path.Combine(Harness.Home, "missing", "shot.png"));
            Assert.Contains("Exception", File.ReadAllText(log));
        }

        [Fact]
        public void ForgotPasswordOpensThePortalInTheBrowser()
        {
            string log = "/tmp/telmevo-browser.log";
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            using (LauncherForm form = Harness.ShowLauncher())
                Harness.Click(Harness.Find<System.Windows.Forms.LinkLabel>(form, l => l.Text == "Quên mật khẩu?"));
            Assert.True(Harness.Until(() => File.Exists(log) && new FileInfo(log).Length > before, 5000));
            Assert.EndsWith("http://portal.example/?tab=forgot\n", File.ReadAllText(log));
        }
    }
}
