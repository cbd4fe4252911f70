using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TelmeVo.Tests
{
    public class ServerClientTests
    {
        [Fact]
        public void AuthenticateReturnsTheDecodedMovieUrlOrThrowsTheServersReason()
        {
            string name = Harness.NewAccount("pass word");
            string movie = AuthClient.Authenticate(Harness.GameUrl, name, "pass word");
            Assert.Matches("^http://127\\.0\\.0\\.1:" + Harness.Port + "/flash/Loading\\.swf\\?user=" + name + "&key=[0-9a-f]{32}$", movie);
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => AuthClient.Authenticate(Harness.GameUrl, name, "pass"));
            Assert.Equal("Sai mật khẩu.", refused.Message);
        }

        [Fact]
        public void RegisterIsTrueOnlyForANewName()
        {
            string name = Harness.NewAccount();
            Assert.True(AuthClient.Register(Harness.GameUrl, name, "secret1"));
            Assert.False(AuthClient.Register(Harness.GameUrl, name, "other12"));
        }

        [Theory]
        [InlineData("2.6", "files/new.exe", true, "/launcher/files/new.exe")]
        [InlineData("2.6", "http://127.0.0.1:1/new.exe", true, "http://127.0.0.1:1/new.exe")]
        [InlineData("2.5", "files/new.exe", false, null)]
        public void UpdateCheckReadsVersionIni(string version, string url, bool hasUpdate, string download)
        {
            using (HttpListener listener = new HttpListener())
            {
                string prefix = "http://127.0.0.1:" + (Harness.Port + 1) + "/launcher/";
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("[launcher]\n; comment\nVersion=" + version + "\nUrl=" + url + "\n");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                UpdateInfo info = UpdateManager.CheckForUpdate(new LauncherConfig { UpdateUrl = prefix + "version.ini" });
                Assert.Equal(new Version(version), info.RemoteVersion);
                Assert.Equal(new Version(2, 5, 0, 0), info.CurrentVersion);
                Assert.Equal(hasUpdate, info.HasUpdate);
                Assert.Equal(download != null && download.StartsWith("/") ? "http://127.0.0.1:" + (Harness.Port + 1) + download : download, info.DownloadUrl);
                Assert.Equal("Cập nhật mới", info.Message);
            }
        }

        [Fact]
        public void AnUpdateDownloadStalledForAMinuteIsNotApplied()
        {
            string bat = Path.Combine(Path.GetTempPath(), "lanronor_updater_" + Process.GetCurrentProcess().Id + ".bat");
            File.Delete(bat);
            using (ManualResetEvent release = new ManualResetEvent(false))
            using (HttpListener listener = new HttpListener())
            {
                string prefix = "http://127.0.0.1:" + (Harness.Port + 2) + "/launcher/";
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() =>
                {
                    // Over 100,000 of the announced bytes arrive, then the connection stalls.
                    HttpListenerContext context = listener.GetContext();
                    context.Response.ContentLength64 = 300000;
                    context.Response.OutputStream.Write(new byte[150000], 0, 150000);
                    context.Response.OutputStream.Flush();
                    release.WaitOne();
                });
                Assert.False(UpdateManager.DownloadAndApplyUpdate(new UpdateInfo { DownloadUrl = prefix + "LanroNorLauncher.exe" }, null));
                Assert.False(File.Exists(bat));
                release.Set();
            }
        }
    }
}
