using System;
using System.Net;
using System.Text;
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
    }
}
