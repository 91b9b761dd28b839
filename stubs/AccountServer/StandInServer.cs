// A plain stand-in for TelmeTor's account server, which can't be had here. It listens on
// 127.0.0.1 only and answers what the program asks of it:
//   GET  /signin?provider&signup&state&device_id  -> redirect to telmetor://auth?code=…&state=…
//   POST /api/telmetor/token    (code)             -> the access token and the user, no licence
//   GET  /api/telmetor/account  (Bearer token)     -> the user again, no licence; 401 for a token it doesn't know
//   GET  /api/telmetor/update                      -> {"update":false}
//   GET  /account                                  -> a plain account page
// It is a licence server too, and it always refuses the licence: every account stays free.
// Codes and tokens live in memory, so a restarted stand-in no longer knows earlier accounts.
// Usage: mono AccountServer.exe PORT [EMAIL]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace TelmeTor.StandIns
{
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _codes = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
        private readonly string _email;

        public string Url { get; }

        public StandInServer(int port, string email = "user@localhost")
        {
            _email = email;
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            using (var server = new StandInServer(port, args.Length > 1 ? args[1] : "user@localhost"))
            {
                Console.WriteLine("Account server stand-in on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
                finally { try { ctx.Response.Close(); } catch { } }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            Console.WriteLine(req.HttpMethod + " " + path);

            if (path == "/signin")
            {
                string state = req.QueryString["state"];
                if (string.IsNullOrEmpty(state)) { Json(resp, 400, "{\"message\":\"missing state\"}"); return; }
                string code = NewId();
                _codes[code] = req.QueryString["provider"] ?? "email";
                resp.StatusCode = 302;
                resp.RedirectLocation = "telmetor://auth?code=" + code + "&state=" + Uri.EscapeDataString(state);
            }
            else if (path == "/api/telmetor/token" && req.HttpMethod == "POST")
            {
                string body;
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                string code = HttpUtility.ParseQueryString(body)["code"] ?? "";
                string provider;
                // A code is good for one exchange only.
                if (!_codes.TryRemove(code, out provider)) { Json(resp, 400, "{\"message\":\"invalid or used code\"}"); return; }
                string token = NewId();
                _tokens[token] = provider;
                Json(resp, 200, Account(token, provider));
            }
            else if (path == "/api/telmetor/account")
            {
                string auth = req.Headers["Authorization"] ?? "";
                string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
                string provider;
                if (!_tokens.TryGetValue(token, out provider)) { Json(resp, 401, "{\"message\":\"unknown account\"}"); return; }
                Json(resp, 200, Account(null, provider));
            }
            else if (path == "/api/telmetor/update")
            {
                Json(resp, 200, "{\"update\":false}");
            }
            else if (path == "/account")
            {
                Send(resp, 200, "text/html; charset=utf-8", "<!doctype html><title>Account</title><p>Signed in as " + HttpUtility.HtmlEncode(_email) + ". Licence: free.</p>");
            }
            else Json(resp, 404, "{\"message\":\"not found\"}");
        }

        // The licence is always refused: "license" stays null, so the program treats the account as free.
        private string Account(string token, string provider)
        {
            string name = HttpUtility.JavaScriptStringEncode(_email.Split('@')[0]);
            return "{" + (token != null ? "\"access_token\":\"" + token + "\"," : "")
                + "\"user\":{\"name\":\"" + name + "\",\"email\":\"" + HttpUtility.JavaScriptStringEncode(_email) + "\",\"avatar\":null,\"provider\":\"" + HttpUtility.JavaScriptStringEncode(provider) + "\"},"
                + "\"license\":null}";
        }

        private static string NewId() { return Guid.NewGuid().ToString("N"); }

        private static void Json(HttpListenerResponse resp, int status, string json) { Send(resp, status, "application/json", json); }

        private static void Send(HttpListenerResponse resp, int status, string type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
