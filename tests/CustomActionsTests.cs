/*
 * Drives the installer's custom actions against a fresh Exchange folder for each test and checks
 * the files, iisreset calls and registry values they leave. xUnit makes a new class instance for
 * every test, so each test gets its own Exchange from the field, which Dispose deletes again.
 * Actions get their OWA folder through Exchange.Session, whose CustomActionData is built at the
 * moment the property is read. Settings are read back with Exchange.Settings, which fails the test
 * if the web.config holds no PINsafe keys.
 */
using System;
using System.IO;
using com.cydalix.pinsafe;
using InstallUtils;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class CustomActionsTests : IDisposable
    {
        private readonly Exchange exchange = new Exchange();

        public void Dispose()
        {
            exchange.Dispose();
        }

        [Fact]
        public void InstallFilterRegistersItAndKeepsChangedSettings()
        {
            // InstallFilter is expected to end with a non-forcing IIS reset, which shows as the
            // last argument in the iisreset log.
            Assert.Equal(ActionResult.Success, CustomActions.InstallFilter(exchange.Session));
            Assert.Equal("/noforce", Exchange.LastIisReset());
            Assert.Contains("<add name=\"PINsafeOWAFilter\"", File.ReadAllText(exchange.WebConfig));
            SwivelSettings settings = exchange.Settings();
            // Changing and saving a setting before a second install shows that reinstalling keeps
            // the saved values instead of writing defaults over them.
            settings.SessionTimeout = 7;
            settings.SaveSettings(exchange.WebConfig);

            CustomActions.InstallFilter(exchange.Session);
            Assert.Equal(7, exchange.Settings().SessionTimeout);
            // Owa.Build has no PINsafe prefix, so it must come through both installs untouched.
            Assert.Contains("<add key=\"Owa.Build\" value=\"15.1.2507\" />", File.ReadAllText(exchange.WebConfig));
        }

        [Fact]
        public void ModifyLogonPatchesThePageAndKeepsTheOriginal()
        {
            string original = File.ReadAllText(exchange.Logon);
            Assert.Equal(ActionResult.Success, CustomActions.ModifyLogon(exchange.Session));
            string patched = File.ReadAllText(exchange.Logon);
            Assert.Contains("<%@ Import namespace=\"com.cydalix.pinsafe\"%>", patched);
            // The script tag must land just before the head's closing tag, with a CRLF between
            // them.
            Assert.Contains("pinsafe.js\"></script>\r\n</head>", patched);
            Assert.Contains("<form action=\"SwivelLogon.aspx\"", patched);
            // The .sav copy holds the page as it was before any patch.
            Assert.Equal(original, File.ReadAllText(exchange.Logon + ".sav"));
            Assert.Contains("/owa/auth/15.1.2507/", exchange.Settings().ExcludedPaths);

            // Runs two and three patch a page that is already patched: each returns 0 and leaves
            // the page as the first run wrote it. The .old file holds the page as the latest run
            // found it, while .sav keeps the very first original.
            for (int run = 2; run <= 3; run++)
                Assert.Equal(0, CustomActions.ModifyLogonPage(exchange.Owa, Console.WriteLine));
            Assert.Equal(patched, File.ReadAllText(exchange.Logon));
            Assert.Equal(patched, File.ReadAllText(exchange.Logon + ".old"));
            Assert.Equal(original, File.ReadAllText(exchange.Logon + ".sav"));
        }

        [Fact]
        public void ModifyLogonPageFailsOnPagesItCannotPatch()
        {
            File.WriteAllText(exchange.Logon, "<html>PINsafe</html>");
            // A page that only mentions PINsafe, a bare page and a missing page are each expected
            // to give their own nonzero code. ModifyLogon reports the missing page as
            // ActionResult.Failure.
            Assert.Equal(5, CustomActions.ModifyLogonPage(exchange.Owa, Console.WriteLine));
            File.WriteAllText(exchange.Logon, "<html></html>");
            Assert.Equal(3, CustomActions.ModifyLogonPage(exchange.Owa, Console.WriteLine));
            File.Delete(exchange.Logon);
            Assert.Equal(2, CustomActions.ModifyLogonPage(exchange.Owa, Console.WriteLine));
            Assert.Equal(ActionResult.Failure, CustomActions.ModifyLogon(exchange.Session));
        }

        [Fact]
        public void UninstallFilterRestoresWebConfigAndLogonPage()
        {
            CustomActions.InstallFilter(exchange.Session);
            CustomActions.ModifyLogon(exchange.Session);

            Assert.Equal(ActionResult.Success, CustomActions.UninstallFilter(exchange.Session));
            // Uninstall must bring both files back to the exact text of the copies under stubs/owa
            // and drop the .sav backup.
            Assert.Equal(File.ReadAllText(Exchange.Root + "/stubs/owa/web.config"), File.ReadAllText(exchange.WebConfig));
            Assert.Equal(File.ReadAllText(Exchange.Root + "/stubs/owa/auth/logon.aspx"), File.ReadAllText(exchange.Logon));
            Assert.False(File.Exists(exchange.Logon + ".sav"));
        }

        [Fact]
        public void IisActionsRunIisReset()
        {
            CustomActions.StopIis(exchange.Session);
            Assert.Equal("/stop", Exchange.LastIisReset());
            CustomActions.StartIis(exchange.Session);
            Assert.Equal("/start", Exchange.LastIisReset());
            CustomActions.ResetIis(exchange.Session);
            Assert.Equal("/noforce", Exchange.LastIisReset());
        }

        [Fact]
        public void OwaLocationComesFromExchangeSetupOrTheDefault()
        {
            // The first expected location joins Folder and a slash with the backslashed OWA path.
            // Writing MsiInstallPath with a trailing backslash instead gives a single separator.
            Assert.Equal(exchange.Folder + @"/\FrontEnd\HttpProxy\Owa", CustomActions.GetOwaLocation());
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v15\Setup", "MsiInstallPath", exchange.Folder + @"\");
            Assert.Equal(exchange.Folder + @"\FrontEnd\HttpProxy\Owa", CustomActions.GetOwaLocation());
            Assert.True(CustomActions.OwaLocationValid(CustomActions.GetOwaLocation()));
            File.Delete(exchange.WebConfig);
            // OwaLocationValid depends on the folder holding a web.config: the same folder without
            // one is rejected.
            Assert.False(CustomActions.OwaLocationValid(CustomActions.GetOwaLocation()));

            using (RegistryFolder setup = RegistryFolder.FolderFromLocalMachine(@"SOFTWARE\Microsoft\ExchangeServer\v15\Setup"))
            {
                setup.DeleteValue("MsiInstallPath");
            }
            // With MsiInstallPath gone, the location falls back to the default Exchange install
            // path.
            Assert.Equal(@"C:\Program Files\Microsoft\Exchange Server\v15\FrontEnd\HttpProxy\Owa", CustomActions.GetOwaLocation());
        }

        [Fact]
        public void RegistryFolderKeepsValuesAndGivesDefaults()
        {
            using (RegistryFolder folder = RegistryFolder.FolderFromLocalMachine(@"SOFTWARE\PINsafeTests"))
            {
                folder.SetString("text", "value");
                folder.SetBool("bool", true);
                folder.SetInt("int", 42);
                folder.SetString("intText", "7");
                folder.SetString("notInt", "x");
                folder.Save();
            }
            using (RegistryFolder folder = RegistryFolder.FolderFromLocalMachine(@"SOFTWARE\PINsafeTests", true, false))
            {
                Assert.Equal("value", folder.GetString("text"));
                Assert.True(folder.GetBool("bool", false));
                Assert.Equal(42, folder.GetInt("int", 0));
                // GetInt also parses an integer stored as text. It returns the default for text
                // that isn't a number, and for a value that doesn't exist.
                Assert.Equal(7, folder.GetInt("intText", 0));
                Assert.Equal(-1, folder.GetInt("notInt", -1));
                Assert.Equal(-1, folder.GetInt("missing", -1));
                Assert.True(folder.GetBool("missing", true));
                folder.DeleteValue("text");
                Assert.Equal("none", folder.GetString("text", "none"));
            }
            // The test key is removed afterwards, so later runs start without it.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PINsafeTests");
        }
    }
}
