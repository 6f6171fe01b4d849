// Update-server stand-in for ObneLio (UpdateChecker): listens on http://127.0.0.1:PORT/ and answers
// GET /NAME with the file NAME of a folder (default: the site folder beside this project), 404 when
// there is none. The sample site/versions.json (schema obnelio-updates/1) comes with a
// versions.json.sig made with a key that is not ObneLio's update key, so ObneLio's check ends in
// "signature of the update manifest does not verify (ignored)". Each request is printed.
// Start: mono stubs/UpdateServer/bin/UpdateServer.exe PORT [FOLDER]
// Point ObneLio at it: OBNELIO_UPDATE_URL=http://127.0.0.1:PORT/versions.json
using System;
using System.IO;
using System.Net;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port;
        if (args.Length < 1 || args.Length > 2 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: UpdateServer.exe PORT [FOLDER]");
            return 2;
        }
        string root = Path.GetFullPath(args.Length > 1 ? args[1]
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "site"));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Update-server stand-in on http://127.0.0.1:" + port + "/ serving " + root);
        while (true)
        {
            HttpListenerContext c = listener.GetContext();
            string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/')));
            bool found = c.Request.HttpMethod == "GET" && file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file);
            Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " -> " + (found ? 200 : 404));
            c.Response.StatusCode = found ? 200 : 404;
            if (found)
            {
                byte[] body = File.ReadAllBytes(file);
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            c.Response.Close();
        }
    }
}
