/*
 * Provides Windows Installer custom actions that add an authentication layer to an Exchange OWA
 * front-end site and take it out again, plus a small registry wrapper. GetOwaLocation reads the
 * Exchange setup path from HKLM and appends the OWA front-end subfolder. InstallFilter writes
 * settings into that folder's web.config, and UninstallFilter strips them and restores the saved
 * logon page. ModifyLogon takes its folder from deferred custom action data instead, then
 * ModifyLogonPage rewrites auth\logon.aspx through a .tmp file and keeps the unmodified page as
 * .sav. IIS is restarted by running iisreset, and RegistryFolder wraps a RegistryKey with
 * open-or-create logic and typed string, bool and int accessors.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace InstallUtils
{
    public class CustomActions
    {
        /// <summary>
        /// Under this HKLM key each value name is an executable path and its data holds
        /// compatibility flags; SetRunAsAdmin stores RUNASADMIN there.
        /// </summary>
        private const string APP_COMPAT_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        /// <summary>
        /// Fallback Exchange root, used when the registry has no MsiInstallPath; GetOwaLocation
        /// appends the front-end OWA subpath to it.
        /// </summary>
        private const string DEFAULT_EXCHANGE_LOCATION = @"C:\Program Files\Microsoft\Exchange Server\v15\";
        
        /// <summary>
        /// Finds the folder through the registry rather than session data, loads web.config into
        /// the settings object, writes it back and restarts IIS; the result is Success whenever no
        /// exception escapes.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallFilter(Session session)
        {
            string owalocation = GetOwaLocation();

            com.cydalix.pinsafe.SwivelSettings settings = new com.cydalix.pinsafe.SwivelSettings(false);
            if (!settings.LoadSettings(owalocation + "\\web.config"))
            {
                // If we can't read the settings file, use default settings
                settings.SetDefaults();
            }
            // Saving happens on both branches, so a missing or unreadable web.config ends up
            // holding the default settings.
            settings.SaveSettings(owalocation + "\\web.config");

            // The restart's own result is ignored; the call blocks until iisreset exits.
            ResetIis(session);

            return ActionResult.Success;
        }

        /// <summary>
        /// Deferred action: the installer must pass CustomActionData with an OWAFolder entry, and
        /// any nonzero code from ModifyLogonPage (2 to 5) becomes Failure, which fails the install.
        /// </summary>
        [CustomAction]
        public static ActionResult ModifyLogon(Session session)
        {
            string owaLocation = session.CustomActionData["OWAFolder"];

            session.Log("OWA location: " + owaLocation);
            // session.Log is the debug sink, so every message from the page rewrite lands in the
            // installer log.
            int ret = ModifyLogonPage(owaLocation, session.Log);

            if (ret == 0) return ActionResult.Success;

            return ActionResult.Failure;
        }

        /// <summary>
        /// The /noforce switch stops iisreset from force-killing services that do not stop cleanly;
        /// the exit code is never checked, so every path returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult ResetIis(Session session)
        {
            Process process = Process.Start("iisreset", "/noforce");
            if (process == null) return ActionResult.Success;

            process.WaitForExit();
            return ActionResult.Success;
        }

        /// <summary>
        /// Same pattern as ResetIis, but only stops IIS; pair it with StartIis.
        /// </summary>
        [CustomAction]
        public static ActionResult StopIis(Session session)
        {
            Process process = Process.Start("iisreset", "/stop");
            if (process == null) return ActionResult.Success;

            process.WaitForExit();
            return ActionResult.Success;
        }

        /// <summary>
        /// Starts IIS again after StopIis; returns Success even if iisreset reports an error.
        /// </summary>
        [CustomAction]
        public static ActionResult StartIis(Session session)
        {
            Process process = Process.Start("iisreset", "/start");
            if (process == null) return ActionResult.Success;

            process.WaitForExit();
            return ActionResult.Success;
        }

        /// <summary>
        /// Settings are removed from web.config first, then the .sav copy made by ModifyLogonPage
        /// is put back; without a .sav the current logon page stays as it is.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallFilter(Session session)
        {
            com.cydalix.pinsafe.SwivelSettings settings = new com.cydalix.pinsafe.SwivelSettings(false);
            string owaLocation = GetOwaLocation();
            
            settings.RemoveSettings(owaLocation + "\\web.config");

            string oldLogonName = owaLocation + "\\auth\\logon.aspx.sav";
            if (File.Exists(oldLogonName))
            {
                string logonName = owaLocation + "\\auth\\logon.aspx";
                // File.Move throws when the target exists, so the modified page is deleted before
                // the backup takes its name.
                if (File.Exists(logonName)) File.Delete(logonName);
                File.Move(oldLogonName, logonName);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Uses the writable HKLM wrapper, whose create default makes the Layers key if absent, so
        /// Windows starts that executable elevated.
        /// </summary>
        static private void SetRunAsAdmin(string exePath)
        {
            using (var appCompatKey = RegistryFolder.FolderFromLocalMachine(APP_COMPAT_KEY, true))
            {
                appCompatKey.SetString(exePath, "RUNASADMIN");
                appCompatKey.Save();
            }
        }

        /// <summary>
        /// DeleteValue passes throwOnMissing false, so removing a path that was never set does
        /// nothing.
        /// </summary>
        static private void UnsetRunAsAdmin(string exePath)
        {
            using (var appCompatKey = RegistryFolder.FolderFromLocalMachine(APP_COMPAT_KEY, true))
            {
                appCompatKey.DeleteValue(exePath);
                appCompatKey.Save();
            }
        }

        /// <summary>
        /// CreateSubKey opens the keys, or makes them if missing, so write access to HKLM is
        /// needed. Any exception is caught and the default path is used. Example: MsiInstallPath
        /// "D:\Exchange\" or "D:\Exchange" both give "D:\Exchange\FrontEnd\HttpProxy\Owa".
        /// </summary>
        public static string GetOwaLocation()
        {
            string owaLocation = null;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\Microsoft\ExchangeServer\v15"))
                {
                    if (key != null)
                    {
                        using (RegistryKey subKey = key.CreateSubKey("Setup"))
                        {
                            if (subKey != null)
                            {
                                // A missing MsiInstallPath value falls back to the default install
                                // root.
                                owaLocation = subKey.GetValue("MsiInstallPath")?.ToString() ?? DEFAULT_EXCHANGE_LOCATION;
                            }
                        }
                    }
                }
            }
            catch
            {
                // The failure only goes to the console, which the installer does not show; the
                // null check below supplies the default.
                Console.Out.WriteLine("Unable to locate OWA installation folder");
            }

            if (owaLocation == null) owaLocation = DEFAULT_EXCHANGE_LOCATION;

            // Makes sure exactly one backslash separates the root from the appended subpath.
            if (owaLocation.EndsWith("\\"))
            {
                owaLocation += @"FrontEnd\HttpProxy\Owa";
            }
            else
            {
                owaLocation += @"\FrontEnd\HttpProxy\Owa";
            }

            return owaLocation;
        }

        /// <summary>
        /// True only when the folder exists, contains web.config and has an auth subfolder, which
        /// are the items the filter and logon-page code rely on.
        /// </summary>
        public static bool OwaLocationValid(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            if (!Directory.Exists(folder)) return false;
            if (!File.Exists(folder + "\\web.config")) return false;
            return Directory.Exists(folder + "\\auth");
        }

        /// <summary>
        /// Return codes: 0 success, 2 logon page not found, 3 an expected marker missing, 4
        /// temp-file write failed, 5 page already changed with no backup or a rename failed. An
        /// empty folder means the current directory.
        /// </summary>
        public static int ModifyLogonPage(string folder, Action<string> debugWrite)
        {
            if (string.IsNullOrEmpty(folder)) folder = Directory.GetCurrentDirectory();
            string webConfigName = folder + @"\web.config";
            com.cydalix.pinsafe.SwivelSettings settings = new com.cydalix.pinsafe.SwivelSettings();
            if (File.Exists(webConfigName))
            {
                settings.LoadSettings(webConfigName);
            }
            else
            {
                settings.SetDefaults();
            }
            // web.config is only rewritten when CheckCurrentOWABuild returns true for this folder.
            if (settings.CheckCurrentOWABuild(folder)) settings.SaveSettings(webConfigName);

            string logonFileName = folder + @"\auth\logon.aspx";

            // If file doesn't exist, maybe it doesn't have a leading '\', so try that
            if (!(File.Exists(logonFileName))) logonFileName = folder + (logonFileName.StartsWith(@"\") ? "" : @"\") + logonFileName;

            if (!(File.Exists(logonFileName)))
            {
                debugWrite("File " + logonFileName + " does not exist");
                return 2;
            }

            string text;
            using (StreamReader sr = new StreamReader(logonFileName))
            {
                text = sr.ReadToEnd();
            }

            // Look for string "pinsafe"
            // if we find this, the page has already been modified
            // so we read the .sav file and use that instead as the source text for the modification
            // if the .sav file doesn't exist we have no backup, so we give up.
            bool fromBackup = false;
            string oldName = logonFileName + ".sav";
            // A case-insensitive hit on this marker is taken to mean the page was edited by an
            // earlier run.
            int i = text.IndexOf("pinsafe", StringComparison.OrdinalIgnoreCase);
            if (i > 0)
            {
                // On a rerun the unmodified .sav text becomes the source, so the insertions are
                // never applied twice.
                if (!File.Exists(oldName))
                {
                    // It's already been modified, and there's no backup, we have to give up.
                    debugWrite("Page has already been customised, and no backup exists.");
                    return 5;
                }

                using (StreamReader sr = new StreamReader(oldName))
                {
                    text = sr.ReadToEnd();
                }
                // Decides which backup name the live page is moved to at the end.
                fromBackup = true;
            }

            // Now start the actual editing
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Import the PINsafe stuff
            i = text.IndexOf(@"<%@ Import", StringComparison.Ordinal);
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""<%@ Import""");
                return 3;
            }
            // endHead (set just below) marks the first character of the source not yet copied.
            // Each step appends text[endHead..i), then the new markup, then moves endHead to i, so
            // every original character is copied once and in order. For this to work, the markers
            // must appear in the order they are searched.
            sb.Append(text.Substring(0, i));
            // The new Import directive goes in front of the first existing one.
            sb.Append("<%@ Import namespace=\"com.cydalix.pinsafe\"%>\r\n");

            // add in our link to the stylesheet, before the </head>
            int endHead = i;
            // The </head> search starts from <html so that text among the page directives is
            // skipped.
            i = text.IndexOf("<html", endHead, StringComparison.OrdinalIgnoreCase);
            i = text.IndexOf("</head>", i, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""</head>""");
                return 3;
            }
            sb.Append(text.Substring(endHead, i - endHead));
            endHead = i;

            // Stylesheet and script are inserted right before </head>, so they load before the
            // body handlers run.
            sb.Append(@"<link type=""text/css"" rel=""stylesheet"" href=""./swivel/pinsafe.css""/>");
            
            // Append the JS at the end of the head
            sb.Append(@"<script type=""text/javascript"" src=""./swivel/pinsafe.js""></script>" + "\r\n");
            // set onload to check the client
            i = text.IndexOf(@"<body", endHead, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""<body""");
                return 3;
            }
            // 5 is the length of "<body", so the attribute lands right after the tag name: "<body
            // class=x>" becomes "<body onload="CheckClient();" class=x>".
            i += 5;

            sb.Append(text.Substring(endHead, i - endHead));
            endHead = i;

            sb.Append(" onload=\"CheckClient();\"");

            // set the action of the form to SwivelLogon
            i = text.IndexOf(@"<form", endHead, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""<form""");
                return 3;
            }
            i = text.IndexOf(@"action=", i, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""action=""");
                return 3;
            }
            // 7 is the length of "action=", so endHead now points at the opening quote of the
            // action value.
            i += 7;
            sb.Append(text.Substring(endHead, i - endHead));
            endHead = i;

            // skip during existing action (must be quoted)
            i = text.IndexOf(text[endHead], endHead + 1);
            // The character after action= is treated as the quote and the next identical character
            // closes the value. Whatever the value is, the whole quoted string is dropped and
            // replaced by the new page name.
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: end-quote");
                return 3;
            }
            endHead = i + 1;
            sb.Append(@"""SwivelLogon.aspx""");

            // Add blur controller to username
            i = text.IndexOf(@"<input id=""username""", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""<input id=username""");
                return 3;
            }
            // The closing '>' of the username input is where the onblur attribute is inserted.
            // That input must come after the form action, because copying resumes from endHead.
            i = text.IndexOf(@">", i, StringComparison.Ordinal);
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: end of username field");
                return 3;
            }

            sb.Append(text.Substring(endHead, i - endHead));
            endHead = i;

            sb.Append(" onblur=\"CheckUser();\"");

            //Insert a hidden div which contains the remaining credentials. 
            //Also include a div/span pair for the swivel image and turing fields.
            //Also an hidden div for the hidden fields (including the new attributes).
            i = text.IndexOf(@"""showPasswordCheck""", endHead, StringComparison.OrdinalIgnoreCase);

            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""<input id=showPasswordCheck""");
                return 3;
            }
            // 6 is the length of "</div>", so the new block goes right after the container that
            // holds the show-password checkbox closes.
            i = text.IndexOf("</div>", i, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""</div>""");
                return 3;
            }
            i += 6;
            sb.Append(text.Substring(endHead, i - endHead));
            // The block inserted next starts hidden (display:none). Its onclick handlers
            // (AddDigit, ShowPinpad, ClearOtc, ShowTuring, ShowMessage), like CheckClient and
            // CheckUser, must be defined by script the page loads, such as the one added to the
            // head.
            endHead = i;

            // Insert Otc section
            sb.Append(@"
        <span id=""spnOTC"" style=""display:none"">
          <div class=""signInInputLabel"" id=""otcLabel"">One-Time Code:</div>
		  <div><input id=""otc"" name=""otc"" type=""password"" class=""signInInputText"" aria-labelledby=""otcLabel"">
			<span style=""display:none"">
            <input type=""checkbox"" name=""noSwivel"" id=""noSwivel"" />
            <input type=""checkbox"" name=""allowUnknown"" id=""allowUnknown"" />
            <input type=""checkbox"" name=""userExists"" id=""userExists"" />
            <input type=""checkbox"" name=""showTuring"" id=""showTuring"" />
            <input type=""checkbox"" name=""showMessage"" id=""showMessage"" />
            <input type=""checkbox"" name=""autoShow"" id=""autoShow"" />
            <input type=""checkbox"" name=""showPinpad"" id=""showPinpad"" />
            <input type=""checkbox"" name=""showChangePin"" id=""showChangePin"" />
			<input type=""checkbox"" name=""allowMultiUsernames"" id=""allowMultiUsernames"" />
			<input type=""text"" name=""userAttribute"" id=""userAttribute"" />
			</span>
          </div>
        </span>
        <span id=""spnSwivelImage"" style=""display:none"">
		  <div class=""swivelPinpad"" id=""divPinpad"" style=""display:none"">
			<table>
			  <tr>
			    <td><img id=""imgPinpad1"" onclick=""AddDigit('1')"" src=""./swivel/pinpadBlank.png"" /></td>
			    <td><img id=""imgPinpad2"" onclick=""AddDigit('2')"" src=""./swivel/pinpadBlank.png"" /></td>
			    <td><img id=""imgPinpad3"" onclick=""AddDigit('3')"" src=""./swivel/pinpadBlank.png"" /></td>
			  </tr>
			  <tr>
			    <td><img id=""imgPinpad4"" onclick=""AddDigit('4')"" src=""./swivel/pinpadBlank.png"" /></td>
			    <td><img id=""imgPinpad5"" onclick=""AddDigit('5')"" src=""./swivel/pinpadBlank.png"" /></td>
			    <td><img id=""imgPinpad6"" onclick=""AddDigit('6')"" src=""./swivel/pinpadBlank.png"" /></td>
			  </tr>
			  <tr>
			    <td><img id=""imgPinpad7"" onclick=""AddDigit('7')"" src=""./swivel/pinpadBlank.png"" /></td>
			    <td><img id=""imgPinpad8"" onclick=""AddDigit('8')"" src=""./swivel/pinpadBlank.png"" /></td>
			    <td><img id=""imgPinpad9"" onclick=""AddDigit('9')"" src=""./swivel/pinpadBlank.png"" /></td>
			  </tr>
			  <tr>
			    <td><img src=""./swivel/pinpadRefresh.png"" onclick=""ShowPinpad()"" /></td>
			    <td><img id=""imgPinpad0"" onclick=""AddDigit('0')"" src=""./swivel/pinpadBlank.png"" /></td>
			    <td><img src=""./swivel/pinpadClear.png"" onclick=""ClearOtc()"" /></td>
			  </tr>
			</table>
          </div>
		  <div class=""swivelImage"" id=""divPinpadButton"" style=""display:none"">
			<div id=""PinpadButton""><input type=""button"" class=""btnSwivel"" value=""Show PINpad"" onclick=""ShowPinpad()"" /></div>
		  </div>
		  <div class=""swivelImage"" id=""divTuring"" style=""display:none"">
			<div class=""turingImage"" id=""divTuringImage""><img id=""TuringImage"" src=""./swivel/turingBlank.jpg"" /></div>
			<div id=""TuringButton""><input type=""button"" class=""btnSwivel"" value=""New Security String"" onclick=""ShowTuring()"" /></div>
			<div id=""MessageButton"" style=""display:none""><input type=""button"" class=""btnSwivel"" value=""New Message"" onclick=""ShowMessage()"" /></div>
          </div>
        </span>
");

            // Find the submit button
            i = text.IndexOf(@"<input type=""submit""", endHead, StringComparison.OrdinalIgnoreCase);
            // The search starts at endHead, so only a submit button after the inserted block
            // counts.
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""<input type=submit""");
                return 3;
            }


            //This section prints the remaining text before the submit button
            sb.Append(text.Substring(endHead, i - endHead));
            endHead = i;
            //This section finds the end of the div the submit button is in, adds PIN changer stuff after div, then prints the remaining text (including the submit button)
            i = text.IndexOf("</div>", endHead, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                debugWrite(@"Unable to find expected text: ""</div""");
                return 3;
            }
            // Copies through the </div> that closes the submit button's container (+6 for the
            // tag), so the change-PIN link is placed after it.
            sb.Append(text.Substring(endHead, i - endHead + 6));
            endHead = i + 6;
            // The link's redirect uses the page's own server expression for the auth folder, so it
            // points back to this logon page.
            sb.Append(@"
		<div class=""swivelChangePin"" id=""divChangePin"" style=""display:none"">
		  <a href=""./swivel/ChangePIN.aspx?redirect=<%=OwaUrl.AuthFolder.ImplicitUrl%>logon.aspx"">Change PIN</a>
		</div>
");
           
            // append remaining text
            sb.Append(text.Substring(endHead));
            // Create new file with changes
            string tmpLogonFileName = logonFileName + ".tmp";

            // Output goes to .tmp first, so the live page is untouched until the new text has been
            // fully written; only an IOException from Write is turned into code 4.
            using (StreamWriter sw = new StreamWriter(tmpLogonFileName))
            {
                try
                {
                    sw.Write(sb);
                }
                catch (IOException)
                {
                    debugWrite("Error writing modified text");
                    return 4;
                }
            }

            try
            {
                // First run: live page becomes .sav and .tmp becomes live. Rerun: the edited live
                // page becomes .old and .sav is left alone, so the original survives for
                // UninstallFilter. Each delete is there because File.Move refuses an existing
                // target.
                if (fromBackup)
                {
                    // The page was already modified and the .sav backup was used, so keep the current copy as .old
                    string previousName = logonFileName + ".old";
                    if (File.Exists(previousName)) File.Delete(previousName);
                    File.Move(logonFileName, previousName);
                }
                else
                {
                    // No previous backup (.sav) so use this copy for that
                    if (File.Exists(oldName)) File.Delete(oldName);
                    File.Move(logonFileName, oldName);
                }
                File.Move(tmpLogonFileName, logonFileName);
            }
            catch (IOException ex)
            {
                // Rename failures reuse code 5, the same code as the
                // already-modified-without-backup case.
                debugWrite("Error renaming backup file: " + ex.Message);
                return 5;
            }

            return 0;
        }
    }

    // Registry access encapsulation class to make the code safer and easier
    public class RegistryFolder : IDisposable
    {
        /// <summary>
        /// Goes through the protected constructor, which targets HKLM and passes both flags on.
        /// </summary>
        public static RegistryFolder FolderFromLocalMachine(string name, bool writeable = true, bool create = true)
        {
            return new RegistryFolder(name, writeable, create);
        }

        public static RegistryFolder FolderFromClasses(string name, bool writeable = true, bool create = true)
        {
            return new RegistryFolder(Registry.ClassesRoot, name, writeable);
        }

        public static RegistryFolder FolderFromUser(string name, bool writeable = true, bool create = true)
        {
            return new RegistryFolder(Registry.CurrentUser, name, writeable);
        }

        /// <summary>
        /// Targets HKEY_CURRENT_CONFIG and passes the create flag on.
        /// </summary>
        public static RegistryFolder FolderFromConfig(string name, bool writeable = true, bool create = true)
        {
            return new RegistryFolder(Registry.CurrentConfig, name, writeable, create);
        }

        protected RegistryFolder(string name, bool writeable = true, bool create = true)
            : this(Registry.LocalMachine, name, writeable, create)
        {
        }

        /// <summary>
        /// Tries to open first and creates only if the key is absent and create is set. A key
        /// opened with writeable false is read-only, while CreateSubKey returns a writable one. Any
        /// exception, such as access denied, leaves key null, which Valid reports.
        /// </summary>
        private RegistryFolder(RegistryKey baseKey, string name, bool writeable = true, bool create = true)
        {
            try
            {
                // Try to open the sub key for read/writeaccess
                key = baseKey.OpenSubKey(name, writeable);

                // If it isn't found (wasn't already present), and 'create' is set, then create it
                if ((key == null) && create)
                {
                    key = baseKey.CreateSubKey(name);
                }
            }
            catch (Exception)
            {
                key = null;
            }
        }

        /// <summary>
        /// Null after a failed open or after Close; every accessor below dereferences it directly.
        /// </summary>
        private RegistryKey key;

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Nulling the field after closing makes repeated Close or Dispose calls harmless.
        /// </summary>
        public void Close()
        {
            if (key != null)
            {
                key.Close();
                key = null;
            }
        }

        /// <summary>
        /// Flush pushes pending changes for this key to disk instead of waiting for the system to
        /// write them.
        /// </summary>
        public void Save()
        {
            key.Flush();
        }

        /// <summary>
        /// throwOnMissing is false, so a missing subkey is ignored; the non-tree DeleteSubKey fails
        /// if the subkey still has children.
        /// </summary>
        public void DeleteSubFolder(string name, bool isTree = true)
        {
            if (isTree)
            {
                key.DeleteSubKeyTree(name, false);
            }
            else
            {
                key.DeleteSubKey(name, false);
            }
        }

        public bool Valid => key != null;

        // string functions
        public string GetString(string name, string defVal = "")
        {
            // The cast assumes a string value; a DWORD stored under this name raises
            // InvalidCastException.
            return (string)key.GetValue(name, defVal);
        }

        public void SetString(string name, string value)
        {
            key.SetValue(name, value, RegistryValueKind.String);
        }

        // boolean functions (stored as '0' or '1' strings, so readable in Windows regedit)
        public bool GetBool(string name, bool defVal)
        {
            // The default is fed in as "1" or "0", so a missing value yields defVal; any stored
            // string other than exactly "1", such as "true", reads as false.
            return string.CompareOrdinal(GetString(name, defVal ? "1" : "0"), "1") == 0;
        }

        public void SetBool(string name, bool value)
        {
            SetString(name, value ? "1" : "0");
        }

        // Integer functions
        public int GetInt(string name, int defVal)
        {
            // Accepts a DWORD or a numeric string: "42" gives 42, "abc" gives defVal, and a QWORD
            // (boxed long) gives defVal because it is not Int32.
            var obj = key.GetValue(name);
            int val = defVal;
            if (obj != null)
            {
                if (obj is string)
                {
                    // try converting back from string
                    var success = Int32.TryParse(obj.ToString(), out val);
                    if (success == false) val = defVal;
                }
                else if (obj is Int32)
                {
                    val = (Int32)obj;
                }
            }
            return val;
        }

        public void SetInt(string name, int value)
        {
            key.SetValue(name, value, RegistryValueKind.DWord);
        }

        // Default value access
        public string DefaultString => GetDefaultString("");

        public string GetDefaultString(string defValue)
        {
            // A null name addresses the key's unnamed default value.
            return GetString(null, defValue);
        }

        public void SetDefault(string value)
        {
            key.SetValue(null, value);
        }

        // Deletion requests
        public void DeleteValue(string name)
        {
            // throwOnMissing is false, so deleting an absent value is a no-op.
            key.DeleteValue(name, false);
        }
    }
}
