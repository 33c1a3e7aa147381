/*
 * Checks SwivelClient's cookie signing and checking, and SwivelSettings' round trip through a
 * web.config, without a web server. Each NewClient call runs SetDefaults, which draws its own
 * random CookieKey, so a cookie from one client fails on another. SwivelSettingsTests writes a
 * small web.config into its own temp folder for every test and deletes the folder afterwards.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using com.cydalix.pinsafe;
using Xunit;

namespace Tests
{
    public class SwivelClientTests
    {
        private static SwivelClient NewClient()
        {
            SwivelSettings settings = new SwivelSettings(false);
            settings.SetDefaults();
            // CheckClientIP matches by prefix, so "10.1." excludes any address that starts with
            // it.
            settings.ExcludedIPs.Add("10.1.");
            return new SwivelClient(settings);
        }

        [Fact]
        public void CreatedCookieIsValidAndGivesBackItsUser()
        {
            SwivelClient client = NewClient();
            string cookie = client.CreateCookie(@"EXAMPLE\alice");
            string username = null;

            Assert.True(client.CookieValid(cookie, ref username));
            Assert.Equal(@"EXAMPLE\alice", username);
            // The user name is URL-encoded and the rest is digits and hex, so no semicolon, comma
            // or space can split the Cookie header.
            Assert.DoesNotMatch("[;, ]", cookie);
        }

        [Fact]
        public void TamperedForeignExpiredAndMalformedCookiesAreNotValid()
        {
            SwivelClient client = NewClient();
            string cookie = client.CreateCookie("bob");

            // Swapping the name keeps the three parts but breaks the signature.
            Assert.False(client.CookieValid(cookie.Replace("bob", "eve")));
            Assert.False(NewClient().CookieValid(cookie));
            // With a zero timeout, any age reaches the limit, even zero.
            client.Settings.SessionTimeout = 0;
            Assert.False(client.CookieValid(cookie));
            // null becomes an empty string and splits into one part. "bob|x|y" has three parts but
            // fails the signature before the time is parsed, and "|||" has four parts.
            foreach (string malformed in new[] { null, "", "bob", "bob|x|y", "|||" })
            {
                Assert.False(client.CookieValid(malformed));
            }
        }

        [Fact]
        public void ExcludedClientAddressesSkipTheSecondFactor()
        {
            Assert.False(NewClient().CheckClientIP("10.1.2.3"));
            Assert.True(NewClient().CheckClientIP("10.2.1.3"));
        }
    }

    public class SwivelSettingsTests : IDisposable
    {
        private const string WEB_CONFIG = "<configuration>\n  <appSettings>\n    <add key=\"Owa.Own\" value=\"1\" />\n  </appSettings>\n</configuration>";
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private string WebConfig => Path.Combine(folder, "web.config");

        public SwivelSettingsTests()
        {
            File.WriteAllText(WebConfig, WEB_CONFIG);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SavedSettingsLoadBackAndRegisterTheFilterOnce()
        {
            SwivelSettings saved = new SwivelSettings(false);
            // LoadSettings refuses a file without PINsafe keys and a missing file alike.
            Assert.False(saved.LoadSettings(WebConfig));
            Assert.False(saved.LoadSettings(Path.Combine(folder, "missing.config")));
            saved.SetDefaults();
            saved.ExcludedIPs.Add("192.168.");
            saved.SessionTimeout = 5;
            saved.SaveSettings(WebConfig);
            // Saving twice must update the existing entries rather than add more, so each of the
            // two module sections holds exactly one registration.
            saved.SaveSettings(WebConfig);

            SwivelSettings loaded = new SwivelSettings(false);
            Assert.True(loaded.LoadSettings(WebConfig));
            Assert.Equal(saved.CookieKey, loaded.CookieKey);
            Assert.Equal(saved.ExcludedPaths, loaded.ExcludedPaths);
            Assert.Equal(new[] { "192.168." }, loaded.ExcludedIPs);
            Assert.Equal(5, loaded.SessionTimeout);
            Assert.Equal(saved.LogoffPath, loaded.LogoffPath);
            string text = File.ReadAllText(WebConfig);
            Assert.Contains("<add key=\"Owa.Own\" value=\"1\" />", text);
            Assert.Equal(2, Regex.Matches(text, "<add name=\"PINsafeOWAFilter\" type=\"com.cydalix.owafilter.PINsafeOWAFilter, SW-PINsafe-OWA-Filter\" />").Count);

            loaded.RemoveSettings(WebConfig);
            // RemoveSettings must give back the original text; line endings are normalised because
            // the saved file may use CRLF.
            Assert.Equal(WEB_CONFIG, File.ReadAllText(WebConfig).Replace("\r\n", "\n"));
        }

        [Fact]
        public void CurrentOwaBuildReplacesAnOlderOne()
        {
            Directory.CreateDirectory(Path.Combine(folder, "auth", "15.1.999"));
            // Versions compare numerically, so 15.1.2507 is newer than 15.1.999, although "999"
            // sorts after "2507" as text. The swivel folder isn't a version and is ignored.
            Directory.CreateDirectory(Path.Combine(folder, "auth", "15.1.2507"));
            Directory.CreateDirectory(Path.Combine(folder, "auth", "swivel"));
            SwivelSettings settings = new SwivelSettings(false);
            settings.SetDefaults();
            settings.ExcludedPaths.Add("/owa/auth/15.0.1/");

            Assert.True(settings.CheckCurrentOWABuild(folder));
            // The second call changes nothing, because the newest build is already excluded.
            Assert.False(settings.CheckCurrentOWABuild(folder));
            Assert.Contains("/owa/auth/15.1.2507/", settings.ExcludedPaths);
            // The older build's path matches the build-path pattern and is replaced; swivel's path
            // does not match, so it stays.
            Assert.DoesNotContain("/owa/auth/15.0.1/", settings.ExcludedPaths);
            Assert.Contains("/owa/auth/swivel/", settings.ExcludedPaths);
        }
    }
}
