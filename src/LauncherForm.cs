using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LorneTia
{
    /// <summary>
    /// The login request of the site's launcher API: DoLogin sends it with SendRequest, reads the
    /// answer with ReadResponse and turns it into a LauncherResp with ParseResponse.
    /// </summary>
    public static class LauncherForm
    {
        /// <summary>
        /// Sends the body and returns the request, or null when the server cannot be reached.
        /// </summary>
        public static HttpWebRequest SendRequest(Uri apiBase, string path, string method, string body, CookieContainer c)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(apiBase, path));
                req.Method = method;
                req.ContentType = "application/json; charset=utf-8";
                req.CookieContainer = c;
                req.Timeout = 12000;
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream st = req.GetRequestStream()) st.Write(data, 0, data.Length);
                return req;
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// The response body; for an error status, the body of the error response; null when
        /// there is none.
        /// </summary>
        public static string ReadResponse(HttpWebRequest req)
        {
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (WebException wex)
            {
                if (wex.Response == null) return null;
                using (StreamReader reader = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        public static LauncherResp ParseResponse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return new JavaScriptSerializer().Deserialize<LauncherResp>(json);
        }
    }

    /// <summary>
    /// The fields are named after the server's JSON keys, so JavaScriptSerializer fills them.
    /// </summary>
    public class LauncherResp
    {
        public bool ok;
        public string token;
        public string guardToken;
        public string expiresAt;
        public string nickname;
        public string username;
        public int uid;
        public string role;
        public LauncherUser user;
    }

    public class LauncherUser
    {
        public string nickname;
    }
}
