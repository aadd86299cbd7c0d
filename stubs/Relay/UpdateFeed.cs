// Stand-in for the update download server: serves the files of one folder over HTTP.
using System.IO;
using System.Net;

namespace DeskWarp.Relay;

internal sealed partial class RelayServer
{
    /// <summary>"--feed folder" and "--http port" serve the folder's files at http://address:port/name.</summary>
    partial void StartExtras()
    {
        if (Setting("feed") is not { } folder || Setting("http") is not { } port)
            return;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{Address}:{port}/");
        listener.Start();
        Console.WriteLine($"Update feed {folder} on http://{Address}:{port}/");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)));
                try
                {
                    if (File.Exists(path))
                    {
                        using var file = File.OpenRead(path);
                        context.Response.ContentLength64 = file.Length;
                        await file.CopyToAsync(context.Response.OutputStream);
                    }
                    else
                        context.Response.StatusCode = 404;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("feed: " + ex.Message);
                }
                context.Response.Close();
            }
        });
    }
}
