// Stand-in for the Sylalix web server's desktop endpoints, which are another program: it offers
// one client version to the launcher and serves that client, zipped, for download.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Sylalix.Server
{
    /// <summary>
    /// Usage: Sylalix.Server.exe PORT TOKEN VERSION CLIENT [LOWEST_HOST_VERSION]. CLIENT is the
    /// client dll, which it zips, or a zip, which it serves as it is. Listens on 127.0.0.1 until it
    /// is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = int.Parse(args[0]);
            var token = args[1];
            var version = args[2];
            var lowestHostVersion = args.Length > 4 ? new Version(args[4]) : null;
            var zip = args[3].EndsWith(".zip") ? File.ReadAllBytes(args[3]) : PackClient(args[3]);
            var zipName = $"Sylalix.Desktop.Client.{version}.zip";
            var contentMd5 = Convert.ToBase64String(MD5.Create().ComputeHash(zip));

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{port}/");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var response = context.Response;
                var path = request.Url.AbsolutePath;
                Console.WriteLine($"{request.HttpMethod} {path}");

                if (path == "/api/Desktop/GetActiveDesktopClientVersion")
                {
                    if (request.QueryString["token"] != token)
                    {
                        response.StatusCode = 401;
                    }
                    else if (lowestHostVersion != null && Version.TryParse(request.QueryString["desktopHostVersion"], out var hostVersion) && hostVersion < lowestHostVersion)
                    {
                        Write(response, 426, "text/plain", Encoding.UTF8.GetBytes($"Sylalix Desktop {hostVersion} is no longer supported. Install version {lowestHostVersion} or later."));
                    }
                    else
                    {
                        var body = $"{{\"version\": \"{version}\", \"downloadUrl\": \"http://127.0.0.1:{port}/download/{zipName}\"}}";
                        Write(response, 200, "application/json", Encoding.UTF8.GetBytes(body));
                    }
                }
                else if (path == "/download/" + zipName || path == "/clients/" + zipName)
                {
                    response.Headers.Add("Content-MD5", contentMd5);
                    Write(response, 200, "application/zip", zip);
                }
                else
                {
                    response.StatusCode = 404;
                }

                response.Close();
            }
        }

        private static byte[] PackClient(string clientDllPath)
        {
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
                using (var entry = archive.CreateEntry(Path.GetFileName(clientDllPath)).Open())
                {
                    var dll = File.ReadAllBytes(clientDllPath);
                    entry.Write(dll, 0, dll.Length);
                }

                return memory.ToArray();
            }
        }

        private static void Write(HttpListenerResponse response, int statusCode, string contentType, byte[] body)
        {
            response.StatusCode = statusCode;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
