/*
 * Talks to the server over HTTP with one shared client and returns every outcome as an ApiResult
 * instead of throwing. Send builds each request from the configured server address, adds a bearer
 * credential made of device id and token, serializes the body as JSON and reports success only
 * when the status is 2xx and the reply carries ok. Authed first makes sure the device is
 * registered; on a 401 it discards the stored credentials, registers again and retries once. The
 * public methods only choose verb, path and payload.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace PelteTor
{
    /// <summary>
    /// Status holds the HTTP code, or 0 when the request itself failed; Ok needs both a success
    /// status and the reply's ok flag.
    /// </summary>
    public sealed class ApiResult
    {
        public bool Ok;
        public int Status;
        public Dictionary<string, object> Data = new Dictionary<string, object>();
    }

    public static class Api
    {
        /// <summary>
        /// One client for the whole process, reused by every request.
        /// </summary>
        private static readonly HttpClient Http;

        static Api()
        {
            // Adds TLS 1.2 to the enabled protocols without removing the others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A request that exceeds 40 seconds ends in Send's catch with status 0.
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("PelteTorApp/" + App.Version);
        }

        private static Settings S { get { return Settings.Current; } }

        private static async Task<ApiResult> Send(HttpMethod method, string path, object body, bool auth = true)
        {
            var r = new ApiResult();
            try
            {
                var req = new HttpRequestMessage(method, S.Server + path);
                // The header is sent only once a device id exists; its value has the form
                // "<id>.<token>".
                if (auth && S.DeviceId > 0)
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", S.DeviceId + "." + S.Token);
                }
                if (body != null)
                {
                    req.Content = new StringContent(Json.Stringify(body), Encoding.UTF8, "application/json");
                }
                using (var res = await Http.SendAsync(req).ConfigureAwait(false))
                {
                    r.Status = (int)res.StatusCode;
                    string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    r.Data = Json.Parse(text);
                    r.Ok = res.IsSuccessStatusCode && Json.Bool(r.Data, "ok");
                }
            }
            catch
            {
                // Network, timeout and parse errors all end here with status 0 and Ok false, which
                // callers read as offline.
                r.Status = 0;
            }
            return r;
        }

        private static async Task<ApiResult> Authed(HttpMethod method, string path, object body)
        {
            if (!await EnsureRegistered().ConfigureAwait(false))
            {
                return new ApiResult();
            }
            var r = await Send(method, path, body).ConfigureAwait(false);
            // Only one retry: id, token and message cursor are cleared and a fresh registration is
            // tried; if it fails, the 401 result is returned.
            if (r.Status == 401)
            {
                S.DeviceId = 0;
                S.Token = "";
                S.LastMsgId = 0;
                S.Save();
                if (!await EnsureRegistered().ConfigureAwait(false))
                {
                    return r;
                }
                r = await Send(method, path, body).ConfigureAwait(false);
            }
            return r;
        }

        public static async Task<bool> EnsureRegistered()
        {
            // Registration is skipped when both an id and a token are stored.
            if (S.DeviceId > 0 && !string.IsNullOrEmpty(S.Token))
            {
                return true;
            }
            // Sent without the auth header; it carries machine and user names, language, version
            // and OS.
            var r = await Send(HttpMethod.Post, "/api/app/register", new Dictionary<string, object>
            {
                { "machine", Environment.MachineName },
                { "user", Environment.UserName },
                { "lang", Loc.I.Lang },
                { "version", App.Version },
                { "os", SysInfo.OsShort() },
            }, false).ConfigureAwait(false);
            if (!r.Ok)
            {
                return false;
            }
            S.DeviceId = Json.Num(r.Data, "id");
            S.Token = Json.Str(r.Data, "token");
            S.LastMsgId = 0;
            S.Save();
            // A reply without a positive id counts as failure even when ok was set.
            return S.DeviceId > 0;
        }

        public static Task<ApiResult> Hello()
        {
            return Authed(HttpMethod.Post, "/api/app/hello", new Dictionary<string, object>
            {
                { "lang", Loc.I.Lang },
                { "version", App.Version },
                { "os", SysInfo.OsShort() },
            });
        }

        public static Task<ApiResult> SendSysinfo(Dictionary<string, string> info)
        {
            var dict = new Dictionary<string, object>();
            foreach (var kv in info)
            {
                dict[kv.Key] = kv.Value;
            }
            return Authed(HttpMethod.Post, "/api/app/sysinfo", new Dictionary<string, object> { { "sysinfo", dict } });
        }

        public static Task<ApiResult> Messages(long after)
        {
            // after is the last known message id; 0 asks for the whole history.
            return Authed(HttpMethod.Get, "/api/app/messages?after=" + after, null);
        }

        public static Task<ApiResult> PostMessage(string body, string imageBase64)
        {
            // A null body is sent as an empty string; the image is added only when one is given.
            var dict = new Dictionary<string, object> { { "body", body ?? "" } };
            if (!string.IsNullOrEmpty(imageBase64))
            {
                dict["image"] = imageBase64;
            }
            return Authed(HttpMethod.Post, "/api/app/messages", dict);
        }

        public static Task<ApiResult> Lead(string name, string phone, string problem, string message, bool attach)
        {
            return Authed(HttpMethod.Post, "/api/app/lead", new Dictionary<string, object>
            {
                { "name", name },
                { "phone", phone },
                { "problem", problem },
                { "message", message },
                { "attach_sysinfo", attach },
            });
        }

        public static HttpClient Client { get { return Http; } }
    }
}
