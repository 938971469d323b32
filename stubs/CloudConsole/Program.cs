// CloudConsole: stand-in for the cloud management console (and the OneView API, the update
// service and the telemetry endpoint) that the tool talks to. A plain HttpListener on 127.0.0.1;
// it keeps its state in memory, loaded from a small JSON data file and changed by what clients
// send, and answers from that state.
//
//   mono CloudConsole.exe --port N [--data file.json] [--token-lifetime seconds]
//
// The data file (every part optional; paths are relative to the file):
//   { "account":   { "id", "name", "account_token", "endpoint_installer_uri" },
//     "users":     [ { "email", "password", "role", "display_name", "otp" (two-factor code, optional) } ],
//     "installers": { "folder": "dir", "version": "1.2.3" }   files named <InstallerStatusTypeEnum name>.<ext>
//     "machines":  [ machine network info objects as the console sends them ],
//     "groups":    [ { "id", "name", "parent_id", "policy_id", "ou_object_id" } ],
//     "customers": [ { "id", "company_name", "full_name", "email", "nebula_user": "<email of a user>" } ],
//     "updates":   [ { "name", "channel", "semver", "file" } ] }   newer versions of the tool, for the update check
//
// It prints "listening on <port>" once it accepts requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CloudConsole
{
    /// <summary>
    /// Starts the listener and hands each request to <see cref="ConsoleState"/>.
    /// </summary>
    internal static class Program
    {
        #region Main

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }

            if (!options.TryGetValue("--port", out var port))
            {
                Console.Error.WriteLine("usage: CloudConsole.exe --port N [--data file.json] [--token-lifetime s]");
                return 2;
            }

            options.TryGetValue("--data", out var dataFile);
            var state = new ConsoleState(
                dataFile,
                TimeSpan.FromSeconds(double.Parse(options.TryGetValue("--token-lifetime", out var life) ? life : "3600")));

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"listening on {port}");

            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(state, context));
            }
        }

        private static void Serve(ConsoleState state, HttpListenerContext context)
        {
            var reply = new Reply();
            try
            {
                var request = new Request(context.Request, ReadBody(context.Request));
                reply = state.Handle(request);
            }
            catch (Exception e)
            {
                reply = Reply.Error(500, e.Message);
            }

            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {reply.Status}");
            Write(context, reply);
        }

        #endregion

        #region HTTP plumbing

        /// <summary>
        /// Reads the request body, unzipping it when the client sent it gzipped (007 GzipHttpHandler).
        /// </summary>
        private static byte[] ReadBody(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            var input = request.InputStream;
            if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                input = new GZipStream(input, CompressionMode.Decompress);
            }

            input.CopyTo(body);
            return body.ToArray();
        }

        private static void Write(HttpListenerContext context, Reply reply)
        {
            var response = context.Response;
            response.StatusCode = reply.Status;
            foreach (var header in reply.Headers)
            {
                response.AddHeader(header.Key, header.Value);
            }

            var body = reply.Body ?? new byte[0];
            response.ContentType = reply.ContentType;
            response.ContentLength64 = body.Length;
            if (context.Request.HttpMethod != "HEAD")
            {
                response.OutputStream.Write(body, 0, body.Length);
            }

            response.Close();
        }

        #endregion
    }

    /// <summary>
    /// A request as the handlers see it: method, route below "/api/v1/", query, headers and body.
    /// </summary>
    internal sealed class Request
    {
        public Request(HttpListenerRequest request, byte[] body)
        {
            Method = request.HttpMethod;
            Path = request.Url.AbsolutePath;
            var api = Path.IndexOf("/api/v1/", StringComparison.Ordinal);
            Route = api >= 0 ? Path.Substring(api + 8).TrimEnd('/') : Path;
            Query = request.QueryString;
            Headers = request.Headers;
            Body = body;
        }

        public string Method { get; }

        public string Path { get; }

        public string Route { get; }

        public System.Collections.Specialized.NameValueCollection Query { get; }

        public System.Collections.Specialized.NameValueCollection Headers { get; }

        public byte[] Body { get; }

        public string Text => Encoding.UTF8.GetString(Body);

        public JToken Json => JToken.Parse(Text);

        /// <summary>
        /// The token of an "Authorization: Bearer ..." header, or null.
        /// </summary>
        public string Bearer
        {
            get
            {
                var value = Headers["Authorization"];
                return value != null && value.StartsWith("Bearer ") ? value.Substring(7).Trim() : null;
            }
        }

        /// <summary>
        /// The route's segment after the given prefix ("groups/abc" with "groups/" gives "abc").
        /// </summary>
        public string After(string prefix) => Route.StartsWith(prefix) ? Route.Substring(prefix.Length) : null;
    }

    /// <summary>
    /// What goes back: status, body and headers.
    /// </summary>
    internal sealed class Reply
    {
        public int Status { get; set; } = 200;

        public byte[] Body { get; set; }

        public string ContentType { get; set; } = "application/json";

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public static Reply Json(JToken json, int status = 200) => new Reply { Status = status, Body = Encoding.UTF8.GetBytes(json.ToString()) };

        public static Reply Error(int status, string message) => Json(new JObject { ["error"] = message }, status);
    }
}
