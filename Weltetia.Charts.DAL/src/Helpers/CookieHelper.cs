/*
 * Thin wrappers over the current request's and response's cookies. Each method reads
 * HttpContext.Current, so they only work while a web request is being handled.
 */
using System;
using System.Linq;
using System.Web;

namespace Weltetia.Charts.DAL.Helpers
{
    internal static class CookieHelper
    {
        internal static void CreateCookie(string cookieName, string value)
        {
            HttpCookie myCookie = new HttpCookie(cookieName, value);
            // No Expires value is set, so the browser keeps this as a session cookie.
            HttpContext.Current.Response.Cookies.Add(myCookie);
        }

        internal static bool ContainsCookie(string cookieName)
        {
            // The LINQ Contains on AllKeys compares names with the default string equality, which
            // is case-sensitive.
            return HttpContext.Current.Request.Cookies.AllKeys.Contains(cookieName);
        }

        internal static void RemoveCookie(string cookieName)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[cookieName];
            // Drops any cookie of this name already queued on the response. The request's copy is
            // then resent with an expiry in the past, so the browser deletes it. If the request
            // did not carry the cookie, nothing is sent.
            HttpContext.Current.Response.Cookies.Remove(cookieName);
            if (cookie != null)
            {
                cookie.Expires = DateTime.Now.AddDays(-10);
                cookie.Value = null;
                HttpContext.Current.Response.SetCookie(cookie);
            }
        }

        internal static string GetValue(string cookieName)
        {
            if (HttpContext.Current.Request.Cookies.AllKeys.Contains(cookieName))
            {
                // Returns null when the request lacks the cookie.
                return HttpContext.Current.Request.Cookies[cookieName].Value;
            }

            return null;
        }
    }
}
