/*
 * Runs the filter inside a web server started by the stubs' iis.sh over an installed Exchange
 * folder, and checks its answers over HTTP. OwaHost is an xUnit class fixture, so all FilterTests
 * share one server and one web.config, and a test that changes settings must put them back.
 * Cookies come from a SwivelClient built from the installed web.config, so they carry the same
 * CookieKey the server uses. Requests go out with no redirects and no cookie container, so each
 * test sees the raw status, Location and Set-Cookie headers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using com.cydalix.owafilter;
using com.cydalix.pinsafe;
using InstallUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// OWA installed as the README does it, on the stand-in Exchange, served by the stand-in IIS.
    /// </summary>
    public class OwaHost : IDisposable
    {
        public readonly Exchange Exchange = new Exchange();
        public readonly int Port;
        private readonly Process iis;
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        public OwaHost()
        {
            Directory.CreateDirectory(Exchange.Owa + "/bin");
            // The filter's assembly is placed in the application's bin folder, under the name that
            // SaveSettings registers, before the actions install it.
            File.Copy(typeof(PINsafeOWAFilter).Assembly.Location, Exchange.Owa + "/bin/SW-PINsafe-OWA-Filter.dll");
            CustomActions.InstallFilter(Exchange.Session);
            CustomActions.ModifyLogon(Exchange.Session);

            // Binding to port 0 lets the system choose a free port; the listener is closed again
            // so iis.sh can take it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            iis = Exchange.Run("iis.sh", Exchange.Owa + " " + Port, false);
            DateTime deadline = DateTime.Now.AddMinutes(1);
            // Startup waits up to a minute for both Port and the port after it to accept
            // connections.
            while (!Listening(Port) || !Listening(Port + 1))
            {
                Assert.True(DateTime.Now < deadline, "stubs/iis.sh did not start");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // The server gets a SIGTERM and is waited on before its folder is deleted.
            Process.Start("kill", "-TERM " + iis.Id).WaitForExit();
            iis.WaitForExit();
            Exchange.Dispose();
        }

        public string Url(string path) => "http://127.0.0.1:" + Port + path;

        public HttpResponseMessage Get(string path, string cookie = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Url(path));
            if (cookie != null) request.Headers.Add("Cookie", cookie);
            return http.SendAsync(request).Result;
        }

        // Rewrites the settings, and waits for the restarted application to answer the request as expected
        public void Change(Action<SwivelSettings> change, HttpStatusCode expected)
        {
            SwivelSettings settings = Exchange.Settings();
            change(settings);
            settings.SaveSettings(Exchange.WebConfig);
            DateTime deadline = DateTime.Now.AddMinutes(1);
            // A request without a cookie shows which settings the server is using. Found means it
            // was sent to logon; OK means the path, the client or the filter state let it through.
            while (Get("/owa/index.html").StatusCode != expected)
            {
                Assert.True(DateTime.Now < deadline, "the settings were not taken");
                Thread.Sleep(100);
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    public class FilterTests : IClassFixture<OwaHost>
    {
        private readonly OwaHost owa;
        private readonly SwivelClient client;

        public FilterTests(OwaHost owa)
        {
            this.owa = owa;
            client = new SwivelClient(owa.Exchange.Settings());
        }

        private static string SetCookie(HttpResponseMessage response, string name)
        {
            // Matching on the name plus "=" keeps a lookup for PINSAFE from picking up the
            // PINSAFE_CP header. The result is null when there is no such header.
            return response.Headers.TryGetValues("Set-Cookie", out var cookies) ? cookies.FirstOrDefault(cookie => cookie.StartsWith(name + "=")) : null;
        }

        [Fact]
        public void RequestWithoutValidCookieIsSentToLogon()
        {
            string logon = "/owa/auth/logon.aspx?replaceCurrent=1&reason=0&url=" + HttpUtility.UrlEncode(owa.Url("/owa/index.html"));
            // The second cookie is signed for one user but names another, so its signature no
            // longer matches and it counts the same as no cookie.
            foreach (string cookie in new[] { null, "PINSAFE=" + client.CreateCookie("alice").Replace("alice", "admin") })
            {
                HttpResponseMessage response = owa.Get("/owa/index.html", cookie);
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal(logon, response.Headers.Location.OriginalString);
            }
        }

        [Fact]
        public async Task ValidCookieGetsThePageAndIsRenewedPastHalfItsLifetime()
        {
            HttpResponseMessage response = owa.Get("/owa/index.html", "PINSAFE=" + client.CreateCookie(@"EXAMPLE\alice"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Mailbox", await response.Content.ReadAsStringAsync());
            // A fresh cookie is under half its lifetime, so no new one is set.
            Assert.Null(SetCookie(response, "PINSAFE"));

            // With the 20-minute timeout that SetDefaults gives, renewal happens between 10 and 20
            // minutes of age, so a cookie issued 15 minutes ago is replaced. The new cookie is in
            // turn too young for UpdateCookie.
            response = owa.Get("/owa/index.html", "PINSAFE=" + client.CreateCookie("alice", DateTime.UtcNow.AddMinutes(-15)));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.EndsWith("; path=/; secure; HttpOnly", SetCookie(response, "PINSAFE"));
            string renewed = SetCookie(response, "PINSAFE").Split(';')[0].Substring("PINSAFE=".Length);
            Assert.True(client.CookieValid(renewed));
            Assert.Null(client.UpdateCookie(renewed));
        }

        [Fact]
        public void ChangePinCookieSendsToChangePin()
        {
            string cookie = client.CreateCookie("alice");
            // The PINSAFE_CP value is the reason digit followed by a signed cookie. The filter is
            // expected to redirect to ChangePinPath with that reason and user, hand the cookie
            // back as PINSAFE and expire PINSAFE_CP.
            HttpResponseMessage response = owa.Get("/owa/index.html", "PINSAFE_CP=2" + cookie);

            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal("/owa/auth/swivel/ChangePIN.aspx?username=alice&reason=2&redirect=%2fowa%2findex.html", response.Headers.Location.OriginalString);
            Assert.StartsWith("PINSAFE=" + cookie + ";", SetCookie(response, "PINSAFE"));
            Assert.Contains("expires=Thu, 01 Jan 1970", SetCookie(response, "PINSAFE_CP"));
        }

        [Fact]
        public void ExcludedPathsAndClientsAndDisabledFilterNeedNoCookie()
        {
            // The build folder under auth was excluded during installation, so it answers without
            // a cookie.
            Assert.Equal(HttpStatusCode.OK, owa.Get("/owa/auth/15.1.2507/logon.css").StatusCode);
            try
            {
                owa.Change(settings => settings.ExcludedIPs.Add("127."), HttpStatusCode.OK);
                owa.Change(settings => settings.ExcludedIPs.Clear(), HttpStatusCode.Found);
                owa.Change(settings => settings.FilterEnabled = false, HttpStatusCode.OK);
            }
            finally
            {
                // The finally block restores the default state even when an assertion fails, since
                // the other tests share this server.
                owa.Change(settings => { settings.ExcludedIPs.Clear(); settings.FilterEnabled = true; }, HttpStatusCode.Found);
            }
        }

        [Fact]
        public void LogoffExpiresTheCookie()
        {
            HttpResponseMessage response = owa.Get("/owa/logoff.owa", "PINSAFE=" + client.CreateCookie("alice"));
            // Logging off expires PINSAFE by sending it with an expiry in the past.
            Assert.Contains("expires=Thu, 01 Jan 1970", SetCookie(response, "PINSAFE"));
        }
    }
}
