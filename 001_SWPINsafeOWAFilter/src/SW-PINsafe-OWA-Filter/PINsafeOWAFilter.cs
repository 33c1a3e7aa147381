/*
 * An ASP.NET HTTP module that puts a second-factor check in front of requests, using cookies that
 * a SwivelClient validates. Init loads the client and its settings once, then hooks BeginRequest,
 * which runs HandleAuthentication on each request. For protected URLs, a change-PIN cookie is
 * handled first: it is expired, its first character becomes the reason code, and the user is
 * redirected to the change-PIN page. Otherwise the main cookie is validated and, if valid,
 * refreshed; if not, the user is redirected to the logon page. Requests that reach the end and
 * fall under the logoff path have the main cookie deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using com.cydalix.pinsafe;

namespace com.cydalix.owafilter
{
    public class PINsafeOWAFilter : IHttpModule
    {
        /// <summary>
        /// Holds the session token checked on every protected request.
        /// </summary>
        private const string COOKIE_NAME = "PINSAFE";
        /// <summary>
        /// Holds a pending change-PIN marker: one reason character followed by a token.
        /// </summary>
        private const string CP_COOKIE_NAME = "PINSAFE_CP";
        /// <summary>
        /// Set once in Init and then shared by every request this module instance handles.
        /// </summary>
        private SwivelClient client;
        private SwivelSettings settings;
        
        #region IHttpModule Members
        public void Init(HttpApplication context)
        {
            // Must run before the handler is attached, because HandleAuthentication reads both
            // fields.
            InitialiseSettings();
            context.BeginRequest += new EventHandler(BeginRequest);
        }
        #endregion
        
        #region Event Handlers
        private void BeginRequest(Object sender, EventArgs eventArgs)
        {
            HandleAuthentication((HttpApplication)sender);
        }
        #endregion

        private void InitialiseSettings()
        {
            client = SwivelClient.GetWebInstance();
            settings = client.Settings;
        }

        private void HandleAuthentication(HttpApplication app)
        {
            HttpContext context = app.Context;
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;

            String username;
            String logoffPath;

            // Get the request url for checking.
            if (CheckAuthenticationRequired(request.RawUrl, request.UserHostAddress))
            {
                HttpCookie cookie = request.Cookies[CP_COOKIE_NAME];
                if (cookie != null)
                {
                    // CP cookie still valid.
                    String cookieVal = cookie.Value;
                    // Expires the change-PIN cookie so this redirect happens only once; username
                    // comes back filled only if that cookie validates.
                    RemoveCookie(request, response, CP_COOKIE_NAME, out username);

                    // Example: a value of "2abc" gives reason "2" and token "abc". An empty or
                    // null value gives reason "1" and leaves the token unchanged.
                    String reason = String.IsNullOrEmpty(cookieVal) ? "1" : cookieVal.Substring(0, 1);

                    if (!String.IsNullOrEmpty(cookieVal))
                        cookieVal = cookieVal.Substring(1);

                    String redirectTo;
                    // If the token is valid, it becomes the main cookie and the user returns to
                    // this URL after changing the PIN; otherwise they continue to the logon page.
                    if (client.CookieValid(cookieVal, ref username))
                    {
                        redirectTo = request.RawUrl;

                        // Path "/" makes the cookie cover the whole site, and Secure plus HttpOnly
                        // keep it off plain HTTP and away from scripts.
                        HttpCookie newCookie = new HttpCookie(COOKIE_NAME, cookieVal);
                        newCookie.Path = "/";
                        newCookie.Secure = true;
                        newCookie.HttpOnly = true;
                        response.Cookies.Add(newCookie);
                    }
                    else
                    {
                        redirectTo = settings.LogonPath;
                    }

                    Debug.WriteLine("Redirected to Change PIN for user \"" + username + "\"");

                    response.Redirect(settings.ChangePinPath + "?username=" + HttpUtility.UrlEncode(username) +
                        "&reason=" + reason +
                        "&redirect=" + HttpUtility.UrlEncode(redirectTo));
                    // Ending the response stops the rest of the pipeline, so the protected page is
                    // not served and the logoff check below is skipped.
                    response.End();
                    return;
                }
                else
                {
                    cookie = request.Cookies[COOKIE_NAME];
                    bool cookieValid = false;
                    if (cookie != null)
                    {
                        // A missing cookie counts as invalid.
                        cookieValid = client.CookieValid(cookie.Value);
                    }
                    if (!cookieValid)
                    {
                        // The logon page gets the full original URL to return to. Redirect(string)
                        // ends the response, so nothing below runs on this path.
                        Debug.WriteLine("Authentication required for " + request.RawUrl + ". Redirecting to login page.");

                        // Send to login page with protected resource as return url
                        response.Redirect(settings.LogonPath + "?replaceCurrent=1&reason=0&url=" + HttpUtility.UrlEncode(request.Url.OriginalString));
                    }
                    else
                    {
                        // Cookie is good, replace it with latest cookie from server if there is one
                        string newCookie = client.UpdateCookie(cookie.Value);
                        // Null means the server has no newer cookie, and the existing one is kept.
                        if (newCookie != null)
                        {
                            cookie = new HttpCookie(COOKIE_NAME, newCookie);
                            cookie.Path = "/";
                            cookie.Secure = true;
                            cookie.HttpOnly = true;
                            response.Cookies.Add(cookie);
                        }
                    }
                }
            }
            else
                Debug.WriteLine("Authentication not required for " + request.RawUrl);

            // Finally check if user is logging off, and remove cookie if they are.
            logoffPath = settings.LogoffPath.ToLower();
            // A case-insensitive prefix match, so any path below the logoff path also logs the
            // user off, whether or not the URL was protected.
            if (!request.Path.ToLower().StartsWith(logoffPath))
                return;

            RemoveCookie(request, response, COOKIE_NAME, out username);
            Debug.WriteLine("User \"" + username + "\" logged off.");
        }

        /// <summary>
        /// Deletes a cookie by sending it back already expired. Username stays empty unless the
        /// cookie validates, and if there is no cookie nothing is sent.
        /// </summary>
        private void RemoveCookie(HttpRequest request, HttpResponse response, String cookieName, out String username)
        {
            username = "";
            HttpCookie cookie = request.Cookies[cookieName];
            if (cookie == null)
                return;

            if (!client.CookieValid(cookie.Value, ref username))
                username = "";

            // Force cookies back to Jan 1970 to delete them.
            cookie.Expires = new DateTime(1970, 1, 1);
            // Removes any copy already added to this response so that only the expired one is
            // sent.
            response.Cookies.Remove(cookieName);
            response.Cookies.Add(cookie);
        }
        
        public void Dispose() 
        {
        }

        #region Determine if URL requires 2nd Factor
        /// <summary>
        /// Determines whether second-factor authentication is required for the URL (and if the client IP is allowed to use it).
        /// </summary>
        /// <param name="requestUrl">The raw request URL.</param>
        /// <param name="clientIP">The client's IP address.</param>
        /// <returns><c>true</c> if authentication is required.</returns>
        bool CheckAuthenticationRequired(string requestUrl, string clientIP)
        {
            // Check if filter is Enabled.
            if (!settings.FilterEnabled)
                return false;

            // Lowercasing both sides makes the exclusion check case-insensitive, so "/OWA/Auth/x"
            // matches an excluded "/owa/auth". The result is true only when no excluded path
            // matches and the client IP passes CheckClientIP.
            requestUrl = requestUrl.ToLower();
            return  !settings.ExcludedPaths.Any(path => requestUrl.StartsWith(path.ToLower()))
                    && client.CheckClientIP(clientIP);
        }
        #endregion
    }
}
