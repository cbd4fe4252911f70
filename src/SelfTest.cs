/*
 * Runs five launcher checks in a fixed order: config load, web ping, embedded Flash runtime size,
 * extraction of that runtime, and update check. Each result is added to a text report. The method
 * returns 0 and writes the report to self-test.log next to the executable, or returns 1 and writes
 * the exception to stderr and the same log. A failed ping or a missing update result is only
 * recorded, while config, Flash or logging failures fail the run.
 */
using System;
using System.IO;
using System.Text;

namespace TelmeVo
{
    internal static class SelfTest
    {
        internal static int Run()
        {
            try
            {
                LauncherConfig config = LauncherConfig.Load();
                StringBuilder report = new StringBuilder();
                report.AppendLine("[1/5] Config: " + config.GameUrl);
                // A failed ping, or one that throws, is logged as FAILED but does not stop the run.
                bool pinged = false;
                try { pinged = AuthClient.Ping(config.GameUrl); } catch { }
                report.AppendLine("[2/5] Web endpoint: " + (pinged ? "OK" : "FAILED"));

                long length = FlashRuntime.EmbeddedLength();
                // Any embedded runtime under 1,000,000 bytes counts as missing.
                if (length < 1000000) throw new InvalidOperationException("Embedded Flash runtime is missing.");
                report.AppendLine("[3/5] Flash resource: OK (" + length + " bytes)");

                string runtime = FlashRuntime.EnsureExtracted();
                // The extracted file must exist and match the embedded length exactly.
                if (!File.Exists(runtime) || new FileInfo(runtime).Length != length)
                    throw new InvalidOperationException("Flash runtime extraction failed.");
                report.AppendLine("[4/5] Flash runtime extracted: " + runtime);

                // A null result is reported as OFFLINE/NONE instead of failing the run.
                UpdateInfo update = UpdateManager.CheckForUpdate(config);
                report.AppendLine("[5/5] Update endpoint: " + (update != null
                    ? "OK (v" + update.RemoteVersion + ", HasUpdate=" + update.HasUpdate + ")"
                    : "OFFLINE/NONE"));
                report.AppendLine("SELF_TEST=PASS");
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.log"), report.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SELF_TEST=FAIL");
                Console.Error.WriteLine(ex.ToString());
                // Writing the failure log is best effort; its own exception is swallowed so the
                // run still returns 1.
                try
                {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.log"), "SELF_TEST=FAIL\r\n" + ex, Encoding.UTF8);
                }
                catch
                {
                }
                return 1;
            }
        }
    }
}
