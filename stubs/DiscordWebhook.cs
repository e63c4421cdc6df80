// Stand-in for Discord's webhook server, which cannot be had here: listens on 127.0.0.1 at a
// port, hands each body it gets to onPost (the host prints it) and answers 204, as Discord does.
using System;
using System.IO;
using System.Net;
using System.Threading;

public class DiscordWebhook
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly Action<string> _onPost;

    public DiscordWebhook(int port, Action<string> onPost)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _onPost = onPost;
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx = _listener.GetContext();
            using (var reader = new StreamReader(ctx.Request.InputStream)) _onPost(reader.ReadToEnd());
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
        }
    }
}
