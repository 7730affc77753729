using System;
using System.IO;
using System.Net;
using System.Text;

namespace RoCaptain
{
    /// <summary>
    /// Requests to Anthropic's Messages API with the user's own key. The base address is taken
    /// from ANTHROPIC_BASE_URL when it is set, so the app can be pointed at another server.
    /// </summary>
    static class Api
    {
        static readonly string Base =
            ((Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") ?? "").Trim().TrimEnd('/') == "")
                ? "https://api.anthropic.com"
                : Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL").Trim().TrimEnd('/');

        public static HttpWebRequest Make(string method, string path, string key)
        {
            var r = (HttpWebRequest)WebRequest.Create(Base + path);
            r.Method = method;
            // A long reply streams for minutes, so only a silent connection times out.
            r.Timeout = 120000;
            r.ReadWriteTimeout = 300000;
            r.UserAgent = "RoCaptain";
            r.Headers["x-api-key"] = key ?? "";
            r.Headers["anthropic-version"] = "2023-06-01";
            return r;
        }

        /// <summary>Turns a failed request into an ApiError that says what went wrong in plain words.</summary>
        public static ApiError Wrap(WebException e)
        {
            var res = e.Response as HttpWebResponse;
            if (res == null) return new ApiError(0, "Couldn't reach Claude. " + e.Message, null);
            string body;
            int status = (int)res.StatusCode;
            try { using (res) using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) body = r.ReadToEnd(); }
            catch { body = ""; }
            string said = J.Str(J.Get(J.Parse(body), "error"), "message") ?? res.StatusDescription;
            if (status == 401) return new ApiError(status, "Your API key was refused. Check it in Settings. (" + said + ")", body);
            if (status == 429) return new ApiError(status, "Claude is busy or your key's limit was reached. Wait a moment and try again. (" + said + ")", body);
            return new ApiError(status, "Claude couldn't answer (" + status + "): " + said, body);
        }
    }
}
