// Stand-in for the vendor's website and its licence server, so that setup can be tried on this
// machine: an HTTP server on 127.0.0.1 that serves the files of one folder.
// /api/download.php?file=NAME answers with the file NAME, any other path with the file at that
// path. No licence key is ever accepted: a request that carries X-License-Key gets 401. Without a
// key the files are served, as they are for the free demo.
// Usage: mono VendorSite.exe PORT FOLDER
using System;
using System.IO;
using System.Net;

internal static class VendorSite
{
    private static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[1]);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Serving " + folder + " on http://127.0.0.1:" + args[0]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { Answer(context.Request, context.Response, folder); }
            catch (Exception error) { Console.Error.WriteLine(error.Message); }
            try { context.Response.Close(); } catch { }
        }
    }

    private static void Answer(HttpListenerRequest request, HttpListenerResponse response, string folder)
    {
        if (request.Headers["X-License-Key"] != null) { response.StatusCode = 401; return; }
        string name = request.Url.AbsolutePath == "/api/download.php"
            ? request.QueryString["file"] ?? ""
            : Uri.UnescapeDataString(request.Url.AbsolutePath.TrimStart('/'));
        string path = Path.Combine(folder, name);
        if (!File.Exists(path)) { response.StatusCode = 404; return; }
        using (FileStream file = File.OpenRead(path))
        {
            // Only the "bytes=N-" form that a resumed download sends.
            long from = 0;
            string range = request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
            {
                from = long.Parse(range.Substring(6, range.Length - 7));
                if (from >= file.Length) { response.StatusCode = 416; return; }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + (file.Length - 1) + "/" + file.Length);
            }
            response.ContentLength64 = file.Length - from;
            if (request.HttpMethod == "HEAD") return;
            file.Seek(from, SeekOrigin.Begin);
            file.CopyTo(response.OutputStream);
        }
    }
}
