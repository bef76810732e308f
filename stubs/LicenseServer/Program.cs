// Stand-in for the licence server, which is not ours and is not rebuilt. It answers every request
// with 403 and REVOKED; no key and no setting make it answer OK.
// Usage: dotnet run --project stubs/LicenseServer [port]   (default 18090, on 127.0.0.1 only)
using System;
using System.Globalization;
using System.Net;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 18090;
byte[] body = Encoding.UTF8.GetBytes("REVOKED");
using HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
listener.Start();
Console.WriteLine("licence server stand-in on http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/ (every request: 403 REVOKED)");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl);
    context.Response.StatusCode = 403;
    context.Response.ContentType = "text/plain; charset=utf-8";
    context.Response.ContentLength64 = body.Length;
    context.Response.OutputStream.Write(body, 0, body.Length);
    context.Response.Close();
}
