using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RoCaptain
{
    // Everything that decides what this copy of RoCaptain is allowed to do.
    //
    // The server's answer is a signed licence, checked against the key pinned
    // here, and cached (sealed for the current user) until its own expiry.
    internal static class Licence
    {
        const string DefaultServer = "https://licence-server.example";
        /// <summary>
        /// X and Y of the pinned P-256 public key, 64 hex digits (32 bytes) each. Verify copies
        /// them into the blob, so changing either one makes every server signature fail.
        /// </summary>
        const string KeyX = "922e9791a3b4b7b28ed57aaa434ce543fb47e6e67faa26cabfd79200b8e7cc57";
        const string KeyY = "592ccb360479a48208f01e3ff3ae8435815fca96c52cae7ad08e1dec76b13eb0";

        // Read at startup, so ROCAPTAIN_SERVER can be set in the environment and the
        // app restarted to point it at another server. Nothing here accepts it from
        // a web page.
        public static readonly string Server =
            ((Environment.GetEnvironmentVariable("ROCAPTAIN_SERVER") ?? "").Trim().TrimEnd('/') == "")
                ? DefaultServer
                : Environment.GetEnvironmentVariable("ROCAPTAIN_SERVER").Trim().TrimEnd('/');

        static readonly string TokenFile = Path.Combine(Paths.Data, "account.bin");
        static readonly string CacheFile = Path.Combine(Paths.Data, "licence.bin");
        static readonly string SkillsFile = Path.Combine(Paths.Data, "skills.bin");
        /// <summary>
        /// Passed to DPAPI as extra entropy for all three files. Changing it makes existing files
        /// fail to unseal, so the user is signed out and the caches are dropped on the next start.
        /// </summary>
        static readonly byte[] Salt = Encoding.UTF8.GetBytes("RoCaptain.account.v1");

        // Replaced wholesale, so a reader never sees a half-filled copy.
        class Snapshot
        {
            public bool SignedIn, OverLimit;
            public string Email, PlanName = "Free", PackPrompt, SkillsSha;
            public int DeviceLimit = 1, DevicesUsed;
            public long Expires;
            public HashSet<string> Features = new HashSet<string>();
            public List<ToolSpec> PackTools = new List<ToolSpec>();
        }
        // The ability guides, kept apart from the licence.
        class SkillSet
        {
            public string Sha = "";
            public Dictionary<string, string> Guides = new Dictionary<string, string>();
        }
        static volatile Snapshot now = new Snapshot();
        static volatile SkillSet skills = new SkillSet();
        static volatile string token;
        static volatile bool cancelLink;
        static int busy;
        static Action changed;       // raised when the answer changes
        public static event Action Changed
        {
            // Lock-free add. If another thread swapped the handlers between the read and the
            // exchange, the loop retries on the new value.
            add { Action a = changed, b; do { b = a; a = Interlocked.CompareExchange(ref changed, (Action)Delegate.Combine(b, value), b); } while (a != b); }
            remove { Action a = changed, b; do { b = a; a = Interlocked.CompareExchange(ref changed, (Action)Delegate.Remove(b, value), b); } while (a != b); }
        }

        static Licence()
        {
            // Adds TLS 1.2 without removing the protocols already enabled. Failures are swallowed
            // because an exception here would make every later use of Licence throw
            // TypeInitializationException.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        public static volatile bool Offline;       // the last real attempt failed
        public static volatile bool Asked;         // at least one real attempt has been made
        static long lastAsked;  // Clock() of the last attempt
        public static void RefreshIfStale(int seconds)
        {
            // lastAsked is 0 until the first attempt, so the first call always refreshes.
            if (Clock() - lastAsked >= seconds) RefreshAsync();
        }

        public static volatile bool Linking;
        public static volatile string LinkCode;       // shown as-is, so the two sides can be compared
        public static volatile string LinkNote;       // why it did not finish

        // ---------------- reading the licence --------------------------------

        static long Clock() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

        public static bool Has(string feature)
        {
            Snapshot s = now;
            // Expiry is checked on every read, so rights lapse on time even if no refresh runs.
            return s.Expires > Clock() && s.Features.Contains(feature);
        }

        // Build needs the feature (paid), and a pack to work with: its prompt and
        // at least one tool.
        public static bool CanBuild
        {
            get
            {
                Snapshot s = now;
                return Has("build") && s.PackPrompt != null && s.PackTools.Count > 0;
            }
        }

        // ---------------- background ------------------------------------------

        static void Notify() { Action a = changed; if (a != null) try { a(); } catch { } }

        // Ability guides, served as-is.
        public static int SkillCount { get { return skills.Guides.Count; } }
        public static string Skill(string name)
        {
            string g;
            // Lookups are trimmed; stored names are not.
            return name != null && skills.Guides.TryGetValue(name.Trim(), out g) ? g : null;
        }
        public static string SkillNames
        {
            get { var ks = new List<string>(skills.Guides.Keys); ks.Sort(); return String.Join(", ", ks.ToArray()); }
        }

        public static bool HasAccount { get { return token != null; } }
        public static bool SignedIn { get { return now.SignedIn; } }
        public static bool OverLimit { get { return now.OverLimit; } }
        public static string Email { get { return now.Email; } }
        public static string PlanName { get { return now.PlanName; } }
        public static int DeviceLimit { get { return now.DeviceLimit; } }
        public static int DevicesUsed { get { return now.DevicesUsed; } }
        public static string PackPrompt { get { return now.PackPrompt; } }
        public static System.Collections.Generic.List<ToolSpec> PackTools { get { return now.PackTools; } }
        public static string Features { get { return String.Join(",", now.Features.OrderBy(f => f)); } }

        // ---------------- startup ---------------------------------------------

        public static void Start()
        {
            try
            {
                if (File.Exists(TokenFile))
                    token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), Salt, DataProtectionScope.CurrentUser));
            }
            catch { token = null; }

            // Load what was last confirmed, so a copy that came up offline still
            // knows its rights until the cached licence expires.
            try
            {
                if (File.Exists(CacheFile))
                    Apply(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(CacheFile), Salt, DataProtectionScope.CurrentUser)), false);
            }
            catch { }

            // and the ability guides fetched last time.
            try
            {
                // A null mustMatch accepts the cached guides without a licence check; their
                // recomputed Sha lets the next refresh spot a change.
                if (File.Exists(SkillsFile))
                    TakeSkills(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SkillsFile), Salt, DataProtectionScope.CurrentUser)), null, false);
            }
            catch { }

            RefreshAsync();
        }

        public static void RefreshAsync()
        {
            // Exchange returns the old value, so only one refresh thread runs at a time. A call
            // made while it is busy is dropped, not queued.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;     // already in flight
            var t = new Thread(delegate () { try { Refresh(); } finally { busy = 0; } }); t.IsBackground = true; t.Start();
        }

        public static void Refresh()
        {
            // Set before the request goes out, so a failed attempt also counts for RefreshIfStale.
            lastAsked = Clock();
            int status;
            string body = Http("GET", "/api/licence", null, token, out status);

            // A token the server no longer accepts (logged out elsewhere, or revoked)
            // is forgotten, and what remains is the anonymous answer.
            if (status == 401 && token != null)
            {
                Forget();
                body = Http("GET", "/api/licence", null, null, out status);
            }

            // A 200 that fails verification is treated the same as no answer.
            if (status == 200 && Apply(body, true))
            {
                Offline = false;

                // Fetch the ability guides only when the server says they have changed.
                Snapshot s = now;
                // A failed fetch leaves the old guides in place. Because the Sha still differs,
                // the next refresh tries again.
                if (s.Features.Contains("build") && !String.IsNullOrEmpty(s.SkillsSha) && s.SkillsSha != skills.Sha)
                {
                    int ss;
                    string sb = Http("GET", "/api/skills", null, token, out ss);
                    if (ss == 200 && sb != null) TakeSkills(sb, s.SkillsSha, true);
                }
            }
            else
            {
                // Could not be reached (or sent something that did not verify).
                // Keep the cached licence only until its own expiry.
                Offline = true;
                // While offline, an unexpired cached snapshot is kept. Once it is past its expiry,
                // everything returns to the defaults.
                if (now.Expires <= Clock()) now = new Snapshot();
            }

            Asked = true;
            Notify();
        }

        static bool Apply(string responseText, bool save)
        {
            try
            {
                var o = J.Parse(responseText) as Dictionary<string, object>;
                if (o == null) return false;

                string payload = J.Str(o, "payload") ?? "";
                string sig = J.Str(o, "sig") ?? "";
                // Bad base64 throws and lands in the catch. An empty payload yields no data, and
                // Verify rejects that.
                byte[] data = Convert.FromBase64String(payload);
                byte[] mac = Convert.FromBase64String(sig);
                if (!Verify(data, mac)) return false;               // tampered, or not our server

                var d = J.Parse(Encoding.UTF8.GetString(data)) as Dictionary<string, object>;
                if (d == null || (int)J.Num(d, "v") != 1) return false;

                var s = new Snapshot();
                s.Expires = (long)J.Num(d, "exp");
                // The same check applies to the cached copy at startup, so a licence that has
                // expired on disk is never loaded.
                if (s.Expires <= Clock()) return false;             // stale, or the clock went back

                s.SignedIn = J.Get(d, "signed_in") is bool && (bool)J.Get(d, "signed_in");
                s.OverLimit = J.Get(d, "over_limit") is bool && (bool)J.Get(d, "over_limit");
                s.Email = J.Str(d, "email");
                s.PlanName = J.Str(d, "plan_name") ?? "Free";
                // Never below 1, even when the field is missing.
                s.DeviceLimit = Math.Max(1, (int)J.Num(d, "device_limit"));
                s.DevicesUsed = (int)J.Num(d, "devices_used");

                var feat = J.Get(d, "features") as object[];
                if (feat != null) foreach (var f in feat) s.Features.Add(Convert.ToString(f));

                // The pack travels with the licence, so a copy that cannot reach the
                // server right now still gets the tools it was last given. Its sha is
                // pinned inside this signed document, so the pack cannot be swapped.
                // Only used when this licence grants "build".
                string pack = J.Get(o, "pack") as string;
                // The pack sits outside the signed payload. It is used only when its hash equals
                // the pack_sha inside it; a mismatch still applies the licence, just with no pack.
                var packObj = pack != null && Sha(pack) == J.Str(d, "pack_sha") ? J.Parse(pack) as Dictionary<string, object> : null;
                if (packObj != null && s.Features.Contains("build"))
                {
                    s.PackPrompt = J.Str(packObj, "prompt");
                    s.SkillsSha = J.Str(packObj, "skills_sha");
                    var toolList = J.Get(packObj, "tools") as object[];
                    if (toolList != null) foreach (var t in toolList)
                    {
                        var tm = t as Dictionary<string, object>;
                        var schema = J.Get(tm, "schema") as Dictionary<string, object>;
                        string name = J.Str(tm, "name");
                        if (String.IsNullOrEmpty(name) || schema == null) continue;
                        s.PackTools.Add(new ToolSpec {
                            Name = name,
                            Description = J.Str(tm, "description") ?? "",
                            Writes = !(J.Get(tm, "writes") is bool) || (bool)J.Get(tm, "writes"),
                            Local = J.Str(tm, "where") == "app",
                            Schema = schema
                        });
                    }
                }

                // Published in one assignment, after it is fully built.
                now = s;
                if (save)
                {
                    // The whole envelope is saved, not just the payload, so Start can pass it
                    // through the same signature and expiry checks.
                    try { File.WriteAllBytes(CacheFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(responseText), Salt, DataProtectionScope.CurrentUser)); }
                    catch { }
                }
                return true;
            }
            catch { return false; }
        }

        static string Sha(string text)
        {
            // Lowercase hex with the dashes removed, 64 characters; for example "AB-CD" becomes
            // "abcd". Hashes from the server must match this form exactly, since they are compared
            // as plain strings.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        // The guides, checked against the hash the licence named, and only ever
        // assigned as a whole, so nothing reading them sees a half-filled set.
        static void TakeSkills(string text, string mustMatch, bool save)
        {
            try
            {
                string h = Sha(text);
                // The hash is taken over the text exactly as received, which is why it is also
                // saved verbatim.
                if (mustMatch != null && h != mustMatch) return;    // not the one the licence named
                var found = J.Get(J.Parse(text), "skills") as Dictionary<string, object>;
                if (found == null) return;
                var s = new SkillSet { Sha = h };
                // Values that are not strings are dropped.
                foreach (var kv in found) if (kv.Value is string) s.Guides[kv.Key] = (string)kv.Value;
                skills = s;

                // Kept exactly as the server sent it, under the same sealing as the
                // licence.
                if (save)
                {
                    try { File.WriteAllBytes(SkillsFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Salt, DataProtectionScope.CurrentUser)); }
                    catch { }
                }
            }
            catch { }
        }

        // ---------------- the pinned key (ECC public blob for CNG) ------------

        static byte[] Hex(string s)
        {
            // An odd trailing hex digit is ignored; "0a1b" gives 0x0A, 0x1B.
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }

        static bool Verify(byte[] data, byte[] sig)
        {
            // 64 bytes is the two 32-byte P-256 values r and s placed side by side, the form
            // ECDsaCng.VerifyData takes; a DER-encoded signature of any length is refused here.
            if (data.Length == 0 || sig.Length != 64) return false;
            // CNG public blob layout: 4-byte magic, 4-byte coordinate length, then X and Y at
            // offsets 8 and 40. BitConverter writes both integers little-endian, as the blob
            // expects on Windows.
            var blob = new byte[8 + 32 + 32];
            BitConverter.GetBytes(0x31534345).CopyTo(blob, 0);      // BCRYPT_ECDSA_PUBLIC_P256_MAGIC
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            Hex(KeyX).CopyTo(blob, 8);
            Hex(KeyY).CopyTo(blob, 40);
            using (var key = System.Security.Cryptography.CngKey.Import(blob, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
            using (var ecdsa = new ECDsaCng(key))
            {
                ecdsa.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                return ecdsa.VerifyData(data, sig);
            }
        }

        // ---------------- signing in ------------------------------------------

        public static void SignIn()
        {
            if (Linking) return;
            Linking = true;
            // Cleared here so a cancel from an earlier attempt cannot end this one.
            cancelLink = false;
            LinkCode = null;
            LinkNote = null;
            Notify();
            var t = new Thread(delegate () {
                // Link returns null on success or cancel; anything else is a message for the user.
                try { LinkNote = Link(); }
                catch { LinkNote = "Signing in didn't work. Check your internet connection and try again."; }
                Linking = false;
                LinkCode = null;
                Notify();
            });
            t.IsBackground = true; t.Start();
        }

        public static void CancelSignIn() { cancelLink = true; }

        // the device half of an RFC 8628 style sign-in
        static string Link()
        {
            int status;
            string body = Http("POST", "/api/device/start", Store.Json.Serialize(new Dictionary<string, object> { { "name", Environment.MachineName } }), null, out status);
            var o = J.Parse(body ?? "") as Dictionary<string, object>;
            if (status == 429) return "Too many tries. Wait a few minutes and try again.";
            if (status != 200 || o == null) return "RoCaptain's account server can't be reached right now. Try again in a moment.";

            string device = J.Str(o, "device_code"), url = J.Str(o, "url");
            // At least 2 seconds between polls and at least 60 seconds overall; a missing interval
            // becomes 2, and expires_in 30 becomes 60.
            int interval = Math.Max(2, (int)J.Num(o, "interval"));
            long deadline = Clock() + Math.Max(60, (long)J.Num(o, "expires_in"));
            // The browser is opened only on this server. The comparison is ordinal, so it is
            // case-sensitive.
            if (String.IsNullOrEmpty(device) || url == null || !url.StartsWith(Server + "/", StringComparison.Ordinal))
                return "RoCaptain's account server sent something unexpected.";
            LinkCode = J.Str(o, "user_code");
            Notify();
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { return "Couldn't open your web browser."; }

            string poll = Store.Json.Serialize(new Dictionary<string, object> { { "device_code", device } });
            while (Clock() < deadline)
            {
                // The wait is cut into 100 ms slices so a cancel is noticed quickly; an interval
                // of 5 gives 50 slices. A poll already in progress is not interrupted.
                for (int i = 0; i < interval * 10; i++)
                {
                    if (cancelLink) return null;
                    Thread.Sleep(100);
                }
                var r = J.Parse(Http("POST", "/api/device/poll", poll, null, out status) ?? "") as Dictionary<string, object>;
                // Errors do not end the loop; it keeps polling until the deadline.
                if (status != 200 || r == null) continue;                   // a blip; keep waiting
                switch (J.Str(r, "status"))
                {
                    case "pending": continue;
                    case "ok":
                        string tok = J.Str(r, "token");
                        if (String.IsNullOrEmpty(tok)) return "RoCaptain's account server sent something unexpected.";
                        token = tok;
                        try { File.WriteAllBytes(TokenFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(tok), Salt, DataProtectionScope.CurrentUser)); }
                        catch { }
                        // Loads the licence for the new token before Linking is cleared.
                        Refresh();
                        return null;
                    case "device_limit": return "All the devices on your plan are in use. Remove one on your account page, then try again.";
                    case "denied": return "The request was turned down in the browser.";
                    // Any status not listed here ends the attempt.
                    default: return "That took too long. Press Sign in to try again.";
                }
            }
            return "That took too long. Press Sign in to try again.";
        }

        static void Forget()
        {
            // The guides file is kept. The cached licence is deleted so a signed-in licence cannot
            // return on the next start.
            token = null;
            try { File.Delete(TokenFile); } catch { }
            try { File.Delete(CacheFile); } catch { }
            now = new Snapshot();
        }

        public static void SignOut()
        {
            // Captured before Forget clears it, so the sign-out request still carries the old
            // token.
            string old = token;
            Forget();
            Notify();
            var t = new Thread(delegate () {
                // The result is ignored; the local sign-out holds even if the server cannot be
                // reached.
                if (old != null) { int s; Http("POST", "/api/device/signout", null, old, out s); }
                Refresh();
            });
            t.IsBackground = true; t.Start();
        }

        public static void OpenAccountPage()
        {
            try { Process.Start(new ProcessStartInfo(Server + "/account") { UseShellExecute = true }); }
            catch { }
        }

        // ---------------- HTTP, with no library -------------------------------

        static string Http(string method, string path, string body, string bearer, out int status)
        {
            status = 0;
            try
            {
                var r = (HttpWebRequest)WebRequest.Create(Server + path);
                r.Method = method;
                r.Timeout = 15000;
                r.ReadWriteTimeout = 15000;
                r.UserAgent = "RoCaptain";
                // Redirects are not followed, so a 3xx comes back as its own status, never 200,
                // and no request leaves Server.
                r.AllowAutoRedirect = false;
                if (bearer != null) r.Headers["Authorization"] = "Bearer " + bearer;
                if (body != null)
                {
                    var data = Encoding.UTF8.GetBytes(body);
                    r.ContentType = "application/json";
                    r.ContentLength = data.Length;
                    using (var s = r.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                else if (method == "POST") r.ContentLength = 0;

                HttpWebResponse res;
                try { using (res = (HttpWebResponse)r.GetResponse()) { status = (int)res.StatusCode; return ReadAll(res); } }
                catch (WebException we)
                {
                    // These endpoints answer "too soon"/"unknown code" as a status
                    // with a JSON body, which .NET reports as an exception.
                    res = we.Response as HttpWebResponse;
                    // No response at all, such as a DNS failure, a timeout or a TLS error: null
                    // with status 0.
                    if (res == null) return null;
                    using (res) { status = (int)res.StatusCode; return ReadAll(res); }
                }
            }
            catch { return null; }
        }

        static string ReadAll(HttpWebResponse res)
        {
            // Decoded as UTF-8 whatever charset the response declares.
            using (Stream s = res.GetResponseStream()) using (var sr = new StreamReader(s, Encoding.UTF8)) return sr.ReadToEnd();
        }
    }
}
