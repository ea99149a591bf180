// Stand-in for the licence server that PDF Toolkit's licensing client calls (the real one cannot be had).
// It listens on loopback only and refuses every request: no activation, no valid licence, no known device.
using System.Net;
using System.Text;

var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("PORT") ?? "5087";
var prefix = $"http://127.0.0.1:{port}/";
using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
Console.WriteLine($"Licence server stand-in listening on {prefix}");
await LicenseServer.LicenseServerStandIn.Run(prefix, cts.Token);

namespace LicenseServer
{
    public static class LicenseServerStandIn
    {
        public static (int Status, string Json) Handle(string method, string path) => (method, path) switch
        {
            ("POST", "/api/activate") => (200, """{"status":"error","reason":"invalid_license","message":"License key not recognised."}"""),
            ("POST", "/api/validate") => (200, """{"valid":false,"reason":"invalid"}"""),
            ("POST", "/api/check-device") => (200, """{"found":false}"""),
            ("POST", "/api/deactivate") => (200, """{"status":"error","message":"This device has no active license."}"""),
            _ => (404, """{"error":"not_found"}""")
        };

        public static async Task Run(string prefix, CancellationToken ct)
        {
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            using var stop = ct.Register(listener.Stop);
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (ct.IsCancellationRequested) { break; }
                var (status, json) = Handle(context.Request.HttpMethod, context.Request.Url!.AbsolutePath);
                var body = Encoding.UTF8.GetBytes(json);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
    }
}
