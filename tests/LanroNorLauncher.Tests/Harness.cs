using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelmeVo.Tests
{
    /// <summary>
    /// Starts the game server stand-in (stubs/server.py) once, writes launcher.ini beside the
    /// launcher as the README's start does, and keeps the user folders in a temporary home.
    /// </summary>
    internal static class Harness
    {
        internal static readonly string Root = FindRoot();
        internal static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The process id in the folder name keeps concurrent test runs from sharing a home.
        /// </summary>
        internal static readonly string Home = Path.Combine(Path.GetTempPath(), "telmevo-tests-" + Process.GetCurrentProcess().Id);
        internal static readonly int Port = FreePort();
        internal static readonly string GameUrl = "http://127.0.0.1:" + Port + "/choi-game/play.aspx";
        private static readonly Process Server;
        private static int _counter;

        static Harness()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            // Programs the launcher starts by name are looked up in stubs before the rest of PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            File.WriteAllText(Path.Combine(BinDir, "launcher.ini"), "GameUrl=" + GameUrl + "\nServerName=Gà Bất Tử\n");
            // The script path is quoted so spaces survive, followed by the port and a further
            // argument. Output is redirected so the server does not write into the test console.
            Server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "server.py") + "\" " + Port + " 2.5")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Kills the server when the domain unloads or the process exits. Errors are ignored
            // because the server may already be gone.
            EventHandler stop = delegate { try { Server.Kill(); } catch { } };
            AppDomain.CurrentDomain.DomainUnload += stop;
            AppDomain.CurrentDomain.ProcessExit += stop;
            // A failing ping counts as not ready. The result is not checked, so after ten seconds
            // tests go on regardless.
            Until(() => { try { return AuthClient.Ping(GameUrl); } catch { return false; } }, 10000);
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS pick a free loopback port. It is read and released so the
            // server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A new account name, registered on the stand-in when a password is given.</summary>
        internal static string NewAccount(string password = null)
        {
            // Unique per process and per call; for example, the third call in process 4321 gives
            // "user4321x3".
            string name = "user" + Process.GetCurrentProcess().Id + "x" + Interlocked.Increment(ref _counter);
            if (password != null) Assert.True(AuthClient.Register(GameUrl, name, password));
            return name;
        }

        /// <summary>Pumps the message loop until the condition holds; false on time-out.</summary>
        internal static bool Until(Func<bool> condition, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is tested before the time-out, so one that turns true late still
            // returns true.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                // Lets queued UI events and posted continuations run on this thread.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>The launcher window as Program.Run makes it, shown.</summary>
        internal static LauncherForm ShowLauncher(LauncherConfig config = null)
        {
            // Async continuations inside the form are posted back to this thread and run when
            // Until pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            LauncherForm form = new LauncherForm(config ?? LauncherConfig.Load());
            form.Show();
            // Pumps messages for about 300 ms so the shown form can finish its startup work.
            Until(() => false, 300);
            return form;
        }

        internal static T Get<T>(object owner, string field)
        {
            // Finds only fields declared on the runtime type itself, not private fields of its
            // base classes.
            return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        internal static object Call(object owner, string method, params object[] args)
        {
            return owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
        }

        /// <summary>Raises Click on a control that has no PerformClick, as a mouse click does.</summary>
        internal static void Click(Control control)
        {
            // OnClick is protected, so it is invoked by reflection; it raises the Click handlers.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        internal static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            // Searches depth first and returns the first match in child order.
            foreach (Control child in parent.Controls)
            {
                T found = child as T;
                if (found != null && match(found)) return found;
                found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// While the returned timer runs, each modal dialog of the given type name that opens is
        /// handed to the answer, on the UI thread, as a person would answer it.
        /// </summary>
        internal static System.Windows.Forms.Timer Answer(string typeName, Action<Form> answer)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += delegate
            {
                // Matches the simple type name and only visible forms. The answer runs again on
                // every tick while the dialog stays open, so the caller must stop the timer.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible);
                if (dialog != null) answer(dialog);
            };
            timer.Start();
            return timer;
        }

        internal static System.Windows.Forms.Timer AnswerMessageBox(DialogResult result)
        {
            // Setting DialogResult on a modal form closes it, and ShowDialog returns that result.
            return Answer("MessageBoxForm", dialog => dialog.DialogResult = result);
        }

        /// <summary>Runs LanroNorLauncher.exe under Mono, as its users start it; returns the exit code.</summary>
        internal static int RunLauncher(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "LanroNorLauncher.exe") + "\" " + arguments) { UseShellExecute = false }))
            {
                // Fails the test if the launcher is still running after a minute.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }
    }
}
