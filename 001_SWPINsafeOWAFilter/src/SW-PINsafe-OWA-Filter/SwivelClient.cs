using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace com.cydalix.pinsafe
{
    /// <summary>
    /// Issues and checks the PINSAFE cookie: the username and the UTC time of issue, signed with the settings' CookieKey.
    /// </summary>
    public class SwivelClient
    {
        /// <summary>
        /// One client per application, made on first use. The settings hold a random CookieKey when
        /// web.config gives none, so cookies from this instance only pass checks by this same
        /// instance.
        /// </summary>
        private static readonly Lazy<SwivelClient> webInstance = new Lazy<SwivelClient>(() => new SwivelClient(new SwivelSettings()));

        public SwivelClient(SwivelSettings settings)
        {
            Settings = settings;
        }

        public SwivelSettings Settings { get; }

        /// <summary>The client of this web application, with the settings of its web.config.</summary>
        public static SwivelClient GetWebInstance()
        {
            return webInstance.Value;
        }

        /// <summary>The cookie for a user who has passed PINsafe authentication.</summary>
        public string CreateCookie(string username)
        {
            return CreateCookie(username, DateTime.UtcNow);
        }

        internal string CreateCookie(string username, DateTime issued)
        {
            // UrlEncode keeps '|', ';', ',' and spaces out of the name, so the cookie always
            // splits into exactly three parts. For example, "EXAMPLE\alice" becomes
            // "EXAMPLE%5calice".
            string content = HttpUtility.UrlEncode(username) + "|" + issued.Ticks;
            return content + "|" + Sign(content);
        }

        public bool CookieValid(string cookie)
        {
            string username = null;
            return CookieValid(cookie, ref username);
        }

        public bool CookieValid(string cookie, ref string username)
        {
            TimeSpan? age = Age(cookie, out string cookieUser);
            // The timeout itself is already too old. A SessionTimeout of 0 rejects every cookie.
            if (age == null || age >= TimeSpan.FromMinutes(Settings.SessionTimeout)) return false;

            username = cookieUser;
            return true;
        }

        /// <returns>A new cookie for the same user when the cookie is valid and past half its lifetime; otherwise <c>null</c>.</returns>
        public string UpdateCookie(string cookie)
        {
            TimeSpan? age = Age(cookie, out string username);
            TimeSpan timeout = TimeSpan.FromMinutes(Settings.SessionTimeout);
            // Renews only strictly inside the second half. With 20 minutes, a cookie aged 10
            // minutes keeps going, one aged 15 gets a new cookie, and one aged 20 gets none.
            if (age == null || age >= timeout || age <= TimeSpan.FromTicks(timeout.Ticks / 2)) return null;

            return CreateCookie(username);
        }

        /// <returns><c>false</c> if the client's address starts with one of the excluded addresses.</returns>
        public bool CheckClientIP(string clientIP)
        {
            return !Settings.ExcludedIPs.Exists(ip => clientIP.StartsWith(ip));
        }

        // How long ago a cookie signed with this client's key was issued; null for any other value.
        private TimeSpan? Age(string cookie, out string username)
        {
            username = null;
            string[] parts = (cookie ?? "").Split('|');
            // The signature is checked before long.Parse, so only signed content is parsed. A
            // wrong part count, an empty cookie or a null cookie all give null.
            if (parts.Length != 3 || parts[2] != Sign(parts[0] + "|" + parts[1])) return null;

            username = HttpUtility.UrlDecode(parts[0]);
            return DateTime.UtcNow - new DateTime(long.Parse(parts[1]), DateTimeKind.Utc);
        }

        private string Sign(string content)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Settings.CookieKey)))
            {
                // Uppercase hex, 64 characters long, with no '|', so it always stays the last
                // part.
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "");
            }
        }
    }
}
