// Licence-server stand-in for ObneLio (OnlineLicensing): listens on http://127.0.0.1:PORT/ and
// refuses every POST (/activate, /refresh, /deactivate, /trial/request, /trial/start) with
// HTTP 403 {"ok":false,"error":"bad_key","message":"..."}. It never issues a licence. Other
// methods get 404. Each request is printed on the console.
// Start: mono stubs/LicenseServer/bin/LicenseServer.exe PORT
// Point ObneLio at it: OBNELIO_LICENSE_SERVER=http://127.0.0.1:PORT
using System;
using System.Net;
using System.Text;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port;
        if (args.Length != 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: LicenseServer.exe PORT");
            return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Licence-server stand-in on http://127.0.0.1:" + port + " (refuses every POST)");
        while (true)
        {
            HttpListenerContext c = listener.GetContext();
            bool post = c.Request.HttpMethod == "POST";
            Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " -> " + (post ? 403 : 404));
            c.Response.StatusCode = post ? 403 : 404;
            c.Response.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes(post
                ? "{\"ok\":false,\"error\":\"bad_key\",\"message\":\"unknown key\"}"
                : "{\"ok\":false,\"error\":\"not_found\",\"message\":\"not found\"}");
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}
