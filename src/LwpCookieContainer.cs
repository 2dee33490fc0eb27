using System;
using System.Net;

namespace LWP
{
    /// <summary>
    /// The cookie jar of a Bot.
    /// </summary>
    public class LwpCookieContainer : CookieContainer
    {
        /// <summary>
        /// Stores the cookies of a Set-Cookie or Set-Cookie2 header value for uri;
        /// the value may hold several cookies joined by commas.
        /// </summary>
        public void SetCookie2(Uri uri, string header)
        {
            SetCookies(uri, header);
        }
    }
}
