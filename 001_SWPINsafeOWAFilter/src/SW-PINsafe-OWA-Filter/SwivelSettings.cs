using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using System.Xml;

namespace com.cydalix.pinsafe
{
    /// <summary>
    /// The filter's settings, kept as keys of a web.config's appSettings.
    /// </summary>
    public class SwivelSettings
    {
        private const string KEY_PREFIX = "PINsafe.";
        private const string MODULE_NAME = "PINsafeOWAFilter";
        /// <summary>
        /// Classic pipeline reads system.web/httpModules, integrated pipeline reads
        /// system.webServer/modules. The filter is registered in both.
        /// </summary>
        private static readonly string[] MODULE_SECTIONS = { "system.web/httpModules", "system.webServer/modules" };
        /// <summary>
        /// IIS integrated mode rejects httpModules entries unless this validation is switched off.
        /// </summary>
        private const string VALIDATION = "system.webServer/validation";

        public bool FilterEnabled { get; set; }
        public string LogonPath { get; set; }
        public string ChangePinPath { get; set; }
        public string LogoffPath { get; set; }
        public List<string> ExcludedPaths { get; set; } = new List<string>();
        public List<string> ExcludedIPs { get; set; } = new List<string>();
        public string CookieKey { get; set; }
        /// <summary>Minutes for which a cookie stays valid.</summary>
        public int SessionTimeout { get; set; }

        /// <param name="loadWebConfig"><c>true</c> for the defaults and this web application's own web.config; <c>false</c> to start empty.</param>
        public SwivelSettings(bool loadWebConfig = true)
        {
            // Left with null paths, empty lists, no CookieKey and a timeout of 0 until the caller
            // sets them.
            if (!loadWebConfig) return;
            SetDefaults();
            // Keys missing from appSettings keep the defaults, including the random CookieKey.
            ReadValues(key => WebConfigurationManager.AppSettings[key]);
        }

        public void SetDefaults()
        {
            FilterEnabled = true;
            LogonPath = "/owa/auth/logon.aspx";
            ChangePinPath = "/owa/auth/swivel/ChangePIN.aspx";
            LogoffPath = "/owa/logoff.owa";
            ExcludedPaths = new List<string> { "/owa/auth/logon.aspx", "/owa/auth/SwivelLogon.aspx", "/owa/auth/swivel/" };
            ExcludedIPs = new List<string>();
            SessionTimeout = 20;
            // A fresh 32-byte key each call, which is 44 characters of Base64. Cookies survive a
            // restart only if this key is saved.
            byte[] key = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            CookieKey = Convert.ToBase64String(key);
        }

        /// <returns><c>false</c> if the file can't be read or holds none of the settings.</returns>
        public bool LoadSettings(string webConfigFile)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(webConfigFile);
            }
            catch (Exception)
            {
                return false;
            }

            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (XmlElement add in doc.SelectNodes("/configuration/appSettings/add"))
            {
                values[add.GetAttribute("key")] = add.GetAttribute("value");
            }
            // A web.config without any "PINsafe." key counts as not configured, rather than
            // loading as defaults.
            if (!values.Keys.Any(key => key.StartsWith(KEY_PREFIX))) return false;

            // Defaults first, so settings absent from the file still get values.
            SetDefaults();
            ReadValues(key => values.TryGetValue(key, out string value) ? value : null);
            return true;
        }

        /// <summary>
        /// Writes the settings into the web.config, and registers the filter there so the host loads it.
        /// </summary>
        public void SaveSettings(string webConfigFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(webConfigFile);

            XmlElement appSettings = Element(doc, "appSettings");
            foreach (KeyValuePair<string, string> value in Values())
            {
                // Entry finds an existing key, so saving again updates values in place instead of
                // adding duplicates.
                Entry(appSettings, "key", KEY_PREFIX + value.Key).SetAttribute("value", value.Value);
            }
            Type filter = typeof(com.cydalix.owafilter.PINsafeOWAFilter);
            foreach (string section in MODULE_SECTIONS)
            {
                // ASP.NET resolves "Namespace.Type, AssemblyName".
                Entry(Element(doc, section), "name", MODULE_NAME).SetAttribute("type", filter.FullName + ", " + filter.Assembly.GetName().Name);
            }
            Element(doc, VALIDATION).SetAttribute("validateIntegratedModeConfiguration", "false");

            doc.Save(webConfigFile);
        }

        /// <summary>
        /// Removes the settings and the filter's registration from the web.config, keeping the rest.
        /// </summary>
        public void RemoveSettings(string webConfigFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(webConfigFile);

            // Everything is gathered into a list before the first removal, so later queries are
            // not affected by removed nodes.
            List<XmlNode> entries = doc.SelectNodes("/configuration/appSettings/add[starts-with(@key, '" + KEY_PREFIX + "')]").Cast<XmlNode>()
                .Concat(MODULE_SECTIONS.SelectMany(section => doc.SelectNodes("/configuration/" + section + "/add[@name='" + MODULE_NAME + "']").Cast<XmlNode>()))
                .ToList();
            // Integrated mode only needs the validation switch while other modules stand under system.web
            if (doc.SelectSingleNode("/configuration/" + MODULE_SECTIONS[0] + "/add[@name!='" + MODULE_NAME + "']") == null)
            {
                entries.AddRange(doc.SelectNodes("/configuration/" + VALIDATION + "[@validateIntegratedModeConfiguration='false']").Cast<XmlNode>());
            }

            foreach (XmlNode entry in entries)
            {
                // Remove the entry, and the sections that held nothing else
                XmlNode parent = entry.ParentNode;
                parent.RemoveChild(entry);
                // Climbs while each section is empty and has no attributes, never removing
                // configuration itself. This is how an appSettings left empty disappears,
                // restoring the file's earlier shape.
                while (parent != doc.DocumentElement && !parent.HasChildNodes && parent.Attributes.Count == 0)
                {
                    XmlNode section = parent;
                    parent = section.ParentNode;
                    parent.RemoveChild(section);
                }
            }

            doc.Save(webConfigFile);
        }

        /// <summary>
        /// Excludes the newest OWA build's folder under auth, which the logon page loads before the user has a cookie.
        /// </summary>
        /// <returns><c>true</c> if the excluded paths changed.</returns>
        public bool CheckCurrentOWABuild(string owaFolder)
        {
            string authFolder = owaFolder + "\\auth";
            if (!Directory.Exists(authFolder)) return false;

            // Names that aren't versions, such as "swivel", are skipped. Ordering by Version puts
            // 15.1.2507 above 15.1.999, where text order would not.
            string build = Directory.GetDirectories(authFolder).Select(Path.GetFileName)
                .Where(name => Version.TryParse(name, out _))
                .OrderByDescending(Version.Parse).FirstOrDefault();
            if (build == null) return false;

            string buildPath = "/owa/auth/" + build + "/";
            // Ignoring case keeps a build already listed from being added again.
            if (ExcludedPaths.Contains(buildPath, StringComparer.OrdinalIgnoreCase)) return false;

            // Drops any earlier build folder, meaning two or more numeric parts with a trailing
            // slash. Paths like "/owa/auth/swivel/" stay.
            ExcludedPaths.RemoveAll(path => Regex.IsMatch(path, @"^/owa/auth/\d+(\.\d+)+/$"));
            ExcludedPaths.Add(buildPath);
            return true;
        }

        private Dictionary<string, string> Values()
        {
            return new Dictionary<string, string>
            {
                { "FilterEnabled", FilterEnabled.ToString() },
                { "LogonPath", LogonPath },
                { "ChangePinPath", ChangePinPath },
                { "LogoffPath", LogoffPath },
                { "ExcludedPaths", string.Join(";", ExcludedPaths) },
                { "ExcludedIPs", string.Join(";", ExcludedIPs) },
                { "CookieKey", CookieKey },
                { "SessionTimeout", SessionTimeout.ToString() }
            };
        }

        // Takes each setting that the source holds, and keeps the current value of the rest.
        private void ReadValues(Func<string, string> source)
        {
            Func<string, string> value = name => source(KEY_PREFIX + name);
            // An empty value gives an empty list, while a missing key gives null and keeps the
            // current list.
            Func<string, List<string>> list = name => value(name)?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Values that don't parse keep the current setting, as a missing key does.
            FilterEnabled = bool.TryParse(value("FilterEnabled"), out bool enabled) ? enabled : FilterEnabled;
            LogonPath = value("LogonPath") ?? LogonPath;
            ChangePinPath = value("ChangePinPath") ?? ChangePinPath;
            LogoffPath = value("LogoffPath") ?? LogoffPath;
            ExcludedPaths = list("ExcludedPaths") ?? ExcludedPaths;
            ExcludedIPs = list("ExcludedIPs") ?? ExcludedIPs;
            CookieKey = value("CookieKey") ?? CookieKey;
            SessionTimeout = int.TryParse(value("SessionTimeout"), out int timeout) ? timeout : SessionTimeout;
        }

        // The element at the path below configuration, created with its parents where missing.
        private static XmlElement Element(XmlDocument doc, string path)
        {
            XmlNode node = doc.DocumentElement;
            foreach (string name in path.Split('/'))
            {
                // Each step matches child elements by name only, and creates the step where
                // missing.
                node = node.SelectSingleNode(name) ?? node.AppendChild(doc.CreateElement(name));
            }
            return (XmlElement)node;
        }

        // The section's add element whose attribute has the value, created where missing.
        private static XmlElement Entry(XmlElement section, string attribute, string value)
        {
            XmlElement add = (XmlElement)section.SelectSingleNode("add[@" + attribute + "='" + value + "']")
                ?? (XmlElement)section.AppendChild(section.OwnerDocument.CreateElement("add"));
            // Set even when found, so a newly created add element carries its key.
            add.SetAttribute(attribute, value);
            return add;
        }
    }
}
