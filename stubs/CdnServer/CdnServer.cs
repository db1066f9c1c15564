// Stand-in for the cloud-storage CDN that serves the update manifest and the setup files.
// Serves the files of one folder on http://127.0.0.1:PORT/ and sends each file's MD5 in
// the x-goog-hash header ("md5=" + base64), as the updater's GetMD5 reads it.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

public class CdnServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string folder;

    public CdnServer(string folder, int port)
    {
        this.folder = Path.GetFullPath(folder);
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        using (new CdnServer(args[1], int.Parse(args[0])))
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            using (var response = context.Response)
            {
                var path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    continue;
                }
                var bytes = File.ReadAllBytes(path);
                response.Headers.Add("x-goog-hash", "md5=" + Convert.ToBase64String(MD5.HashData(bytes)));
                response.ContentLength64 = bytes.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}
