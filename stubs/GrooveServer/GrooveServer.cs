// Stand-in for GrooveServer.exe, the program's local server, which this repository does not hold:
// listens on 127.0.0.1 at --port, answers each GET with a small page naming the path asked for,
// and writes one line per request to its standard output. --no-gui and --no-browser are taken.
using System;
using System.Net;
using System.Text;

class GrooveServer {
    static void Main(string[] args) {
        int i = Array.IndexOf(args, "--port");
        string port = i >= 0 && i + 1 < args.Length ? args[i + 1] : "8790";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("GrooveServer listening on port " + port);
        while (true) {
            HttpListenerContext ctx = listener.GetContext();
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
            byte[] body = Encoding.UTF8.GetBytes("<html><body><h1>Groove Pressing</h1><p>" + WebUtility.HtmlEncode(ctx.Request.Url.AbsolutePath) + "</p></body></html>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
