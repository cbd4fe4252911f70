/*
 * Starts the launcher and supplies its back-end helpers. Main wraps Run so that any unhandled
 * exception ends up in a crash log beside the executable. Run sets process-wide network defaults,
 * then either runs the self-test, renders a one-shot PNG preview of the window, or runs the window
 * normally. LauncherConfig's game URL drives AuthClient, whose Authenticate posts credentials and
 * returns a movie URL scraped from the reply, which FlashRuntime.Start passes to the extracted
 * player executable. UpdateManager reads a version file found from the same server and can stage a
 * replacement executable that a batch script copies in after a short wait. UserSettings and
 * AccountVault keep the last username and up to 20 protected accounts under the roaming app-data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TelmeVo
{
    /// <summary>
    /// Entry point; every mode of the program is chosen by the first command-line argument inside
    /// Run.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Native imports; Run uses SetProcessDPIAware at start and PrintWindow as the fallback
        /// capture in preview mode.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, UInt32 flags);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int command);

        [STAThread]
        static void Main(string[] args)
        {
            // Global safety net: never die silently.
            try
            {
                Run(args);
            }
            catch (Exception ex)
            {
                // Logging is guarded as well, so a failure to write the log can't escape Main. The
                // log is overwritten each time and holds only the last crash.
                try
                {
                    string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_crash.log");
                    File.WriteAllText(logPath, ex.ToString(), Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>
        /// Network and DPI settings are applied before any mode is chosen, so the self-test, the
        /// preview and the normal window all run with them.
        /// </summary>
        private static void Run(string[] args)
        {
            // Wrapped so that a failing native call leaves the process running, only without DPI
            // awareness.
            try { SetProcessDPIAware(); } catch { }
            // Process-wide settings for every later HttpWebRequest and WebClient: allowed TLS
            // versions, no default proxy, no 100-continue handshake before POST bodies, and Nagle
            // off so small requests are sent at once.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            WebRequest.DefaultWebProxy = null;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;

            // The self-test must be the first argument, matched case-insensitively. It returns
            // before any window exists, and its result becomes the process exit code.
            if (args.Length > 0 && string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = SelfTest.Run();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            LauncherForm form = new LauncherForm(LauncherConfig.Load());
            // Preview mode shows the form and pumps messages for about 450 ms (15 × 30 ms) so
            // layout and painting settle. It then captures the form, saves it as PNG and closes it
            // without ever entering the message loop.
            if (args.Length > 0 && args[0].StartsWith("--preview=", StringComparison.OrdinalIgnoreCase))
            {
                // Surrounding quotes are trimmed, so --preview="shot.png" and --preview=shot.png
                // give the same path.
                string path = args[0].Substring("--preview=".Length).Trim('"');
                form.Show();
                for (int i = 0; i < 15; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(30);
                }
                using (Bitmap image = new Bitmap(form.Width, form.Height))
                {
                    // If DrawToBitmap throws, the window is captured through the bitmap's device
                    // context with PrintWindow instead. ReleaseHdc sits in finally so the Graphics
                    // is released even if that call fails.
                    try { form.DrawToBitmap(image, new Rectangle(0, 0, form.Width, form.Height)); }
                    catch
                    {
                        using (Graphics g = Graphics.FromImage(image))
                        {
                            IntPtr hdc = g.GetHdc();
                            try { PrintWindow(form.Handle, hdc, 2); }
                            finally { g.ReleaseHdc(hdc); }
                        }
                    }
                    image.Save(path, ImageFormat.Png);
                }
                form.Close();
                return;
            }
            Application.Run(form);
        }
    }

    /// <summary>
    /// Shared drawing helper and fixed colour palette for the launcher UI.
    /// </summary>
    static class Theme
    {
        /// <summary>
        /// Builds a closed figure of four quarter arcs, clockwise from the top-left corner; the
        /// straight edges come from the path joining consecutive arcs. The diameter is clamped to
        /// the shorter side, so radius 20 on a 30×100 rectangle gives diameter 30 and fully rounded
        /// short ends. Empty bounds give an empty path. The caller owns the returned path and must
        /// dispose it.
        /// </summary>
        internal static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            if (bounds.Width <= 0 || bounds.Height <= 0) return path;
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            // A zero or negative radius would give a zero-size arc rectangle; 1 keeps the corners
            // effectively square.
            if (diameter <= 0) diameter = 1;
            Rectangle arc = new Rectangle(bounds.X, bounds.Y, diameter, diameter);
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        internal static readonly Color BgWindow = Color.FromArgb(10, 14, 23);
        internal static readonly Color BgTitleBar = Color.FromArgb(9, 12, 20);
        internal static readonly Color TitleBorder = Color.FromArgb(26, 34, 50);
        internal static readonly Color BgLogin = Color.FromArgb(13, 18, 30);
        internal static readonly Color BgInput = Color.FromArgb(20, 27, 44);
        internal static readonly Color BorderInput = Color.FromArgb(36, 48, 72);
        internal static readonly Color BorderFocus = Color.FromArgb(255, 179, 0);
        internal static readonly Color GoldPrimary = Color.FromArgb(255, 179, 0);
        internal static readonly Color GoldLight = Color.FromArgb(255, 204, 77);
        internal static readonly Color GoldDark = Color.FromArgb(226, 126, 24);
        internal static readonly Color OrangeDeep = Color.FromArgb(210, 95, 18);
        internal static readonly Color TextWhite = Color.FromArgb(246, 249, 255);
        internal static readonly Color TextSecondary = Color.FromArgb(158, 171, 194);
        internal static readonly Color TextMuted = Color.FromArgb(98, 112, 136);
        internal static readonly Color OnlineGreen = Color.FromArgb(0, 230, 118);
        internal static readonly Color OfflineRed = Color.FromArgb(255, 82, 82);
        /// <summary>
        /// Alpha 200 of 255 lets the card show some of what is behind it; the border is white at
        /// alpha 42.
        /// </summary>
        internal static readonly Color GlassCardBg = Color.FromArgb(200, 11, 16, 27);
        internal static readonly Color GlassCardBorder = Color.FromArgb(42, 255, 255, 255);

        /// <summary>
        /// Read once, when Theme is first used. If the manifest resource is absent, the stream is
        /// null, FromStream throws and the type initializer fails, so every later use of Theme
        /// throws too.
        /// </summary>
        internal static Image LauncherLogoImage = Image.FromStream(
            Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherLogo"));
    }

    /// <summary>
    /// Launcher settings with built-in defaults; Load replaces a default only with a non-empty
    /// value from launcher.ini.
    /// </summary>
    internal sealed class LauncherConfig
    {
        internal string GameUrl = "http://127.0.0.1/choi-game/play.aspx";
        internal string ServerName = "Gà Bất Tử";
        internal string NewsUrl = "http://127.0.0.1/choi-game/play.aspx";
        internal string UpdateUrl = "";

        /// <summary>
        /// An explicit UpdateUrl wins. Otherwise only the scheme and authority (host and port) of
        /// GameUrl are kept and /launcher/version.ini is appended, so the path of the game page
        /// doesn't matter.
        /// </summary>
        internal string GetUpdateUrl()
        {
            if (!string.IsNullOrEmpty(UpdateUrl))
                return UpdateUrl;
            try
            {
                Uri gameUri = new Uri(GameUrl);
                return gameUri.Scheme + "://" + gameUri.Authority + "/launcher/version.ini";
            }
            catch
            {
                // A GameUrl that isn't an absolute URI makes the Uri constructor throw; the fixed
                // local URL is used instead.
                return "http://127.0.0.1/launcher/version.ini";
            }
        }

        /// <summary>
        /// A missing file gives all defaults. Lines are trimmed, blank lines and those starting
        /// with # or ; are skipped, and keys match case-insensitively. A repeated key overwrites
        /// the earlier value, and unknown keys are ignored.
        /// </summary>
        internal static LauncherConfig Load()
        {
            LauncherConfig config = new LauncherConfig();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.ini");
            if (!File.Exists(path))
            {
                return config;
            }

            foreach (string rawLine in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                    continue;
                int split = line.IndexOf('=');
                // Also drops lines with an empty key, such as "=value", where split is 0.
                if (split <= 0)
                    continue;
                string key = line.Substring(0, split).Trim();
                // Only the first '=' splits the line, so a value may itself contain '=', as URL
                // query strings do.
                string value = line.Substring(split + 1).Trim();
                if (key.Equals("GameUrl", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    config.GameUrl = value;
                else if (key.Equals("ServerName", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    config.ServerName = value;
                else if (key.Equals("NewsUrl", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    config.NewsUrl = value;
                else if (key.Equals("UpdateUrl", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    config.UpdateUrl = value;
            }
            return config;
        }
    }

    /// <summary>
    /// Talks to the game server's web endpoints with form-encoded POSTs and reads results out of
    /// the HTML replies by pattern matching.
    /// </summary>
    internal static class AuthClient
    {
        /// <summary>
        /// Matches a &lt;param&gt; tag whose name is movie and captures its value attribute. The
        /// name attribute must come before value inside the tag.
        /// </summary>
        private static readonly Regex MovieRegex = new Regex(
            "<param[^>]*name\\s*=\\s*[\"']movie[\"'][^>]*value\\s*=\\s*[\"'](?<url>[^\"']+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Captures the inner HTML of the first div whose class is exactly error. Singleline lets
        /// it span lines, and the lazy .*? stops at the first &lt;/div&gt;.
        /// </summary>
        private static readonly Regex ErrorRegex = new Regex(
            "<div[^>]*class\\s*=\\s*[\"']error[\"'][^>]*>(?<error>.*?)</div>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Posts the form to the game page itself and returns the HTML-decoded movie URL, so
        /// value="a.swf?x=1&amp;amp;y=2" yields a.swf?x=1&amp;y=2. A reply with an error div throws
        /// InvalidOperationException carrying that div's text with tags removed; any other reply
        /// throws with a fixed message. Network failures and error statuses come out of GetResponse
        /// as WebException.
        /// </summary>
        internal static string Authenticate(string gameUrl, string username, string password)
        {
            // EscapeDataString percent-encodes &, = and non-ASCII characters, so each field stays
            // a single form value.
            string body = "username=" + Uri.EscapeDataString(username)
                + "&password=" + Uri.EscapeDataString(password);

            byte[] payload = Encoding.UTF8.GetBytes(body);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(gameUrl);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            // ContentLength must be the byte count of the UTF-8 payload, not the string length,
            // because one character can take several bytes.
            request.ContentLength = payload.Length;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "LanroNor-Modern-Launcher/2.5";
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(payload, 0, payload.Length);
            }

            string response;
            using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8))
            {
                response = reader.ReadToEnd();
            }

            // The movie URL is checked first, so a page holding both a movie param and an error
            // div counts as a successful login.
            Match match = MovieRegex.Match(response);
            if (match.Success)
                return WebUtility.HtmlDecode(match.Groups["url"].Value);

            Match error = ErrorRegex.Match(response);
            if (error.Success)
            {
                string text = Regex.Replace(error.Groups["error"].Value, "<[^>]+>", "");
                throw new InvalidOperationException(WebUtility.HtmlDecode(text).Trim());
            }
            throw new InvalidOperationException("Máy chủ không trả về phiên đăng nhập hợp lệ.");
        }

        /// <summary>
        /// True for status 200–399. Error statuses normally make GetResponse throw WebException
        /// rather than return false, so callers must catch.
        /// </summary>
        internal static bool Ping(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 5000;
            request.ReadWriteTimeout = 5000;
            request.UserAgent = "LanroNor-Modern-Launcher/2.5";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                return (int)response.StatusCode >= 200 && (int)response.StatusCode < 400;
            }
        }

        /// <summary>
        /// Posts the same form to a fixed handler at the server root, whatever path GameUrl has.
        /// Returns true only if the reply contains message="true" anywhere, case-insensitively; any
        /// other reply gives false with no reason.
        /// </summary>
        internal static bool Register(string gameUrl, string username, string password)
        {
            Uri baseUri = new Uri(gameUrl);
            // A relative path starting with / replaces the whole base path, keeping only scheme,
            // host and port.
            string registerUrl = new Uri(baseUri, "/Request/AccountRegister.ashx").AbsoluteUri;

            string body = "username=" + Uri.EscapeDataString(username) + "&password=" + Uri.EscapeDataString(password);
            byte[] payload = Encoding.UTF8.GetBytes(body);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(registerUrl);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            request.ContentLength = payload.Length;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "LanroNor-Modern-Launcher/2.5";
            using (Stream stream = request.GetRequestStream())
                stream.Write(payload, 0, payload.Length);

            string response;
            using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8))
                response = reader.ReadToEnd();

            return response.IndexOf("message=\"true\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Result of CheckForUpdate; DownloadUrl is set only when HasUpdate is true and the version
    /// file gave a Url.
    /// </summary>
    internal sealed class UpdateInfo
    {
        internal Version CurrentVersion;
        internal Version RemoteVersion;
        internal string DownloadUrl;
        internal string Message;
        internal bool HasUpdate;
    }

    internal static class UpdateManager
    {
        /// <summary>
        /// Any failure gives null: no URL, a network error, empty content, a missing or malformed
        /// Version (new Version throws), or a bad Url. Null therefore means "unknown", not "up to
        /// date".
        /// </summary>
        internal static UpdateInfo CheckForUpdate(LauncherConfig config)
        {
            try
            {
                string updateUrl = config.GetUpdateUrl();
                if (string.IsNullOrEmpty(updateUrl)) return null;
                
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(updateUrl);
                req.Method = "GET";
                req.Timeout = 4000;
                req.ReadWriteTimeout = 4000;
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                req.UserAgent = "LanroNor-Modern-Launcher/2.5";
                
                string content;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    content = reader.ReadToEnd();
                }
                if (string.IsNullOrEmpty(content)) return null;

                string remoteVersionStr = null;
                string downloadUrl = null;
                string notes = null;
                using (StringReader sr = new StringReader(content))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // Lines in [brackets] are skipped, so keys are read from every section
                        // alike, and a repeated key keeps its last value.
                        if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("["))
                            continue;
                        int split = line.IndexOf('=');
                        if (split <= 0) continue;
                        string key = line.Substring(0, split).Trim();
                        string value = line.Substring(split + 1).Trim();
                        if (key.Equals("Version", StringComparison.OrdinalIgnoreCase))
                            remoteVersionStr = value;
                        else if (key.Equals("Url", StringComparison.OrdinalIgnoreCase))
                            downloadUrl = value;
                        else if (key.Equals("Message", StringComparison.OrdinalIgnoreCase))
                            notes = value;
                    }
                }
                
                if (string.IsNullOrEmpty(remoteVersionStr)) return null;
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Version remoteVersion = new Version(remoteVersionStr);

                UpdateInfo info = new UpdateInfo();
                info.CurrentVersion = currentVersion;
                info.RemoteVersion = remoteVersion;
                info.Message = notes ?? "Cập nhật mới";
                info.HasUpdate = remoteVersion > currentVersion;
                
                if (info.HasUpdate && !string.IsNullOrEmpty(downloadUrl))
                {
                    // A Url without an http or https prefix is resolved against the version file's
                    // URL, so files/new.exe lands in the same folder as version.ini, and /new.exe
                    // lands at the server root.
                    if (!downloadUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        Uri baseUri = new Uri(updateUrl);
                        info.DownloadUrl = new Uri(baseUri, downloadUrl).ToString();
                    }
                    else
                    {
                        info.DownloadUrl = downloadUrl;
                    }
                }
                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the new executable beside the running one, checks its size, then writes and
        /// starts a hidden batch script. The script waits, copies the file over the current
        /// executable, deletes the download, restarts the launcher and deletes itself. True only
        /// means the script was started; the running executable is locked, so the caller has to
        /// exit before the copy runs.
        /// </summary>
        internal static bool DownloadAndApplyUpdate(UpdateInfo info, Action<int> onProgress)
        {
            if (info == null || string.IsNullOrEmpty(info.DownloadUrl)) return false;
            string currentPath = Assembly.GetExecutingAssembly().Location;
            string currentDir = Path.GetDirectoryName(currentPath);
            string updatePath = Path.Combine(currentDir, "LanroNorLauncher.update");
            
            try
            {
                if (File.Exists(updatePath))
                {
                    // A leftover file from an earlier attempt is deleted first; if that fails, the
                    // failure is ignored here.
                    try { File.Delete(updatePath); } catch { }
                }
                
                using (WebClient wc = new WebClient())
                {
                    wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    wc.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                    {
                        if (onProgress != null)
                            onProgress(e.ProgressPercentage);
                    };
                    // Turns the asynchronous download into a blocking call: the completion handler
                    // stores any error and signals done, and the wait below returns once it fires.
                    using (ManualResetEvent done = new ManualResetEvent(false))
                    {
                        Exception downloadEx = null;
                        wc.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
                        {
                            downloadEx = e.Error;
                            done.Set();
                        };
                        wc.DownloadFileAsync(new Uri(info.DownloadUrl), updatePath);
                        // A download still running after a minute is cancelled and waited for, so
                        // that its partial file is closed before the catch below deletes it.
                        if (!done.WaitOne(60000))
                        {
                            wc.CancelAsync();
                            done.WaitOne();
                            throw new TimeoutException();
                        }
                        // Rethrowing sends network and cancel errors to the catch, which deletes
                        // the partial file and returns false.
                        if (downloadEx != null) throw downloadEx;
                    }
                }

                FileInfo fi = new FileInfo(updatePath);
                // Files smaller than 100000 bytes are treated as a failed download and deleted.
                if (!fi.Exists || fi.Length < 100000)
                {
                    try { File.Delete(updatePath); } catch { }
                    return false;
                }

                int pid = Process.GetCurrentProcess().Id;
                // The process id in the file name keeps launchers that update at the same time
                // from sharing one script.
                string batPath = Path.Combine(Path.GetTempPath(), "lanronor_updater_" + pid.ToString() + ".bat");
                StringBuilder bat = new StringBuilder();
                bat.AppendLine("@echo off");
                bat.AppendLine("chcp 65001 > nul");
                // Two echo requests take about one second, giving this process time to exit before
                // the copy.
                bat.AppendLine("ping 127.0.0.1 -n 2 > nul");
                bat.AppendLine("copy /y \"" + updatePath + "\" \"" + currentPath + "\" > nul");
                bat.AppendLine("del \"" + updatePath + "\" > nul");
                bat.AppendLine("start \"\" \"" + currentPath + "\"");
                // %~f0 expands to the script's own full path, so the script deletes itself as its
                // last step.
                bat.AppendLine("del \"%~f0\" > nul");
                // Without a byte order mark, which would spoil "@echo off": after chcp 65001 cmd
                // reads the lines that follow as UTF-8.
                File.WriteAllText(batPath, bat.ToString(), new UTF8Encoding(false));

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = batPath;
                psi.CreateNoWindow = true;
                // CreateNoWindow only takes effect when UseShellExecute is false.
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
                
                return true;
            }
            catch
            {
                try { if (File.Exists(updatePath)) File.Delete(updatePath); } catch { }
                return false;
            }
        }
    }

    /// <summary>
    /// Keeps the last used username as the entire content of settings.ini. Any read error gives an
    /// empty string, and saving is best-effort.
    /// </summary>
    internal static class UserSettings
    {
        private static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelmeVo"); }
        }

        internal static string LoadUsername()
        {
            try
            {
                string file = Path.Combine(Folder, "settings.ini");
                // Because of Trim, a username with leading or trailing spaces comes back without
                // them.
                return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8).Trim() : "";
            }
            catch { return ""; }
        }

        internal static void SaveUsername(string username)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // A null username is written as an empty file.
                File.WriteAllText(Path.Combine(Folder, "settings.ini"), username ?? "", Encoding.UTF8);
            }
            catch { }
        }
    }

    /// <summary>
    /// ToString returns only the username, so showing the object as text never shows the password.
    /// </summary>
    internal sealed class SavedAccount
    {
        internal string Username;
        internal string Password;
        public override string ToString() { return Username; }
    }

    /// <summary>
    /// Keeps up to 20 accounts, newest first, one per line. Each line is the Base64 of the UTF-8
    /// text "username\npassword" protected with DPAPI for the current Windows user, so only that
    /// user can decrypt it.
    /// </summary>
    internal static class AccountVault
    {
        /// <summary>
        /// Protect and Unprotect must use the same entropy; changing these bytes makes every stored
        /// row unreadable, and Load then skips them all.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TelmeVo.AccountVault.v2");

        private static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelmeVo"); }
        }
        private static string FilePath { get { return Path.Combine(Folder, "accounts.v2"); } }

        /// <summary>
        /// A failure while reading the file returns the accounts gathered so far, which may be
        /// none.
        /// </summary>
        internal static List<SavedAccount> Load()
        {
            List<SavedAccount> result = new List<SavedAccount>();
            try
            {
                if (!File.Exists(FilePath)) return result;
                foreach (string row in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    string line = row.Trim();
                    if (line.Length == 0) continue;
                    // A row that can't be decoded or decrypted is skipped, so the rows after it,
                    // which the next Write keeps, are still read.
                    byte[] plain;
                    try { plain = ProtectedData.Unprotect(Convert.FromBase64String(line), Entropy, DataProtectionScope.CurrentUser); }
                    catch { continue; }
                    string text = Encoding.UTF8.GetString(plain);
                    int split = text.IndexOf('\n');
                    // The username ends at the first newline, so a password may contain newlines
                    // but a username may not. A row with an empty username (split 0) is dropped.
                    if (split <= 0) continue;
                    result.Add(new SavedAccount { Username = text.Substring(0, split), Password = text.Substring(split + 1) });
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Load, change, write back: an existing entry with the same username (any case) is
        /// replaced, the new entry goes first, and the list is cut to 20 so the oldest fall off.
        /// Encryption and write errors are not caught and reach the caller.
        /// </summary>
        internal static void Save(string username, string password)
        {
            List<SavedAccount> accounts = Load();
            accounts.RemoveAll(delegate(SavedAccount item) { return item.Username.Equals(username, StringComparison.OrdinalIgnoreCase); });
            accounts.Insert(0, new SavedAccount { Username = username, Password = password });
            if (accounts.Count > 20) accounts.RemoveRange(20, accounts.Count - 20);
            Write(accounts);
        }

        /// <summary>
        /// Rewrites the file even if the name isn't present; like Save, this drops any rows Load
        /// could not read.
        /// </summary>
        internal static void Remove(string username)
        {
            List<SavedAccount> accounts = Load();
            accounts.RemoveAll(delegate(SavedAccount item) { return item.Username.Equals(username, StringComparison.OrdinalIgnoreCase); });
            Write(accounts);
        }

        private static void Write(List<SavedAccount> accounts)
        {
            Directory.CreateDirectory(Folder);
            List<string> rows = new List<string>();
            foreach (SavedAccount account in accounts)
            {
                byte[] plain = Encoding.UTF8.GetBytes(account.Username + "\n" + account.Password);
                byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                rows.Add(Convert.ToBase64String(encrypted));
            }
            // Rewrites the whole file; an empty list leaves an empty file rather than deleting it.
            File.WriteAllLines(FilePath, rows.ToArray(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Extracts the player executable embedded as a manifest resource into the local app-data
    /// folder and starts it on a movie URL.
    /// </summary>
    internal static class FlashRuntime
    {
        private const string ResourceName = "Embedded.FlashAdobe";

        /// <summary>
        /// The executable is rewritten only when it is absent or its length differs from the
        /// resource, so a file of the same size is reused without comparing contents. A missing
        /// resource, or one under 1000000 bytes, throws. The settings file beside the executable is
        /// rewritten on every call.
        /// </summary>
        internal static string EnsureExtracted()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelmeVo",
                "flash-runtime-2.0");
            Directory.CreateDirectory(root);
            string target = Path.Combine(root, "FlashAdobe.exe");

            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (source == null || source.Length < 1000000)
                    throw new InvalidOperationException("Không tìm thấy Flash Player được nhúng trong launcher.");
                if (!File.Exists(target) || new FileInfo(target).Length != source.Length)
                {
                    // FileShare.None with FileMode.Create means the write fails while the existing
                    // file is still open or running, which matters only when a size mismatch
                    // forces a rewrite.
                    using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        source.CopyTo(output);
                    }
                }
            }

            // Fixed settings, one per line with CRLF, written as ASCII next to the executable; any
            // earlier content is replaced.
            string config = Path.Combine(root, "mms.cfg");
            string text =
                "DisableHardwareAcceleration=0\r\n" +
                "OverrideGPUValidation=1\r\n" +
                "AutoUpdateDisable=1\r\n" +
                "SilentAutoUpdateEnable=0\r\n" +
                "EnableAllowList=0\r\n" +
                "AllowListRootMovieOnly=0\r\n" +
                "LocalStorageLimit=6\r\n" +
                "ThirdPartyStorage=1\r\n" +
                "AssetCacheSize=200\r\n";
            File.WriteAllText(config, text, Encoding.ASCII);
            return target;
        }

        /// <summary>
        /// Quotes are removed from the URL and the whole URL is wrapped in quotes, so it reaches
        /// the player as one argument. The process runs from the player's folder, and extraction
        /// errors reach the caller.
        /// </summary>
        internal static Process Start(string movieUrl)
        {
            string player = EnsureExtracted();
            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = player,
                Arguments = "\"" + movieUrl.Replace("\"", "") + "\"",
                WorkingDirectory = Path.GetDirectoryName(player),
                UseShellExecute = true
            });
            // Process.Start with shell execute may return null when no new process is created;
            // that case becomes an exception, so callers always get a Process.
            if (process == null)
                throw new InvalidOperationException("Không khởi động được tiến trình Flash Player.");
            return process;
        }

        /// <summary>
        /// Reports the size of the embedded resource, or 0 when it is absent, without extracting
        /// anything.
        /// </summary>
        internal static long EmbeddedLength()
        {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                return source == null ? 0 : source.Length;
            }
        }
    }

    /// <summary>
    /// Records one launched game: the account name, its player process and when it started.
    /// </summary>
    internal sealed class GameSession
    {
        internal string Username;
        internal Process Process;
        internal DateTime StartedAt;
        internal bool TitleApplied;

        /// <summary>
        /// Builds the list text with a filled dot for a running process and a hollow one otherwise,
        /// plus the start time. HasExited can throw, for example for a process that was never
        /// started; that case counts as not running.
        /// </summary>
        public override string ToString()
        {
            bool alive;
            try { alive = Process != null && !Process.HasExited; } catch { alive = false; }
            return (alive ? "●  " : "○  ") + Username + "   (" + StartedAt.ToString("HH:mm:ss") + ")";
        }
    }
}
