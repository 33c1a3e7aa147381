/*
 * Builds a throwaway Exchange folder for each test by running the exchange-setup script from the
 * stubs folder. It also points the process environment at the stubs, so programs the installer
 * starts resolve there. Root is found once by walking up from the test binaries; the static
 * constructor then sets PATH and IISRESET_LOG before any instance exists. Test parallelization is
 * off for the assembly, because every test shares that environment, the iisreset log and the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using com.cydalix.pinsafe;
using InstallUtils;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A new Exchange for a test, from the stand-in of Exchange Setup; the installer finds its OWA folder.
    /// </summary>
    public class Exchange : IDisposable
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string IisResetLog = Path.Combine(Path.GetTempPath(), "iisreset-tests.log");

        /// <summary>
        /// A random name under the temp folder keeps each test's Exchange apart; Dispose deletes
        /// the whole tree.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public string Owa => Folder + "/FrontEnd/HttpProxy/Owa";
        public string WebConfig => Owa + "/web.config";
        public string Logon => Owa + "/auth/logon.aspx";
        // What Windows Installer passes to the custom actions
        public Session Session => new Session(new Dictionary<string, string> { { "OWAFolder", CustomActions.GetOwaLocation() } });

        static Exchange()
        {
            // The stubs folder goes first on PATH, with a colon separator, so a stub there wins
            // over any program of the same name.
            Environment.SetEnvironmentVariable("PATH", Root + "/stubs:" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("IISRESET_LOG", IisResetLog);
        }

        public Exchange()
        {
            Run("exchange-setup", Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        public SwivelSettings Settings()
        {
            SwivelSettings settings = new SwivelSettings(false);
            Assert.True(settings.LoadSettings(WebConfig));
            return settings;
        }

        public static string LastIisReset()
        {
            // Gives the last line of the log, which is the argument of the latest iisreset call.
            return File.ReadLines(IisResetLog).Last();
        }

        public static Process Run(string stub, string arguments, bool wait = true)
        {
            // UseShellExecute is off, so the script is started directly; with wait, a nonzero exit
            // code fails the test.
            Process process = Process.Start(new ProcessStartInfo(Root + "/stubs/" + stub, arguments) { UseShellExecute = false });
            if (wait)
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            return process;
        }

        private static string FindRoot(string folder)
        {
            // The trim matters because GetDirectoryName of "a/b/" gives "a/b"; without it the walk
            // would never climb.
            return File.Exists(folder + "/stubs/exchange-setup") ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }
    }
}
