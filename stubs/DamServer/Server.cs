// Stand-in for the DAM repository server that DAMConnectorService (001) talks to; the real server
// cannot be had here. It serves a folder on disk over loopback HTTP and computes every answer from it:
//   GET  <path>.infinity.json   the node as JSON: folders walked to full depth, "jcr:primaryType" on each
//                               node, a file's metadata under jcr:content/metadata, read from the JSON
//                               object in "<file>.metadata.json" beside it (such sidecars are not listed).
//   GET  <path>                 the file's bytes.
//   POST <folder>.createasset.html   stores the multipart part "file" in the folder.
//   DELETE <path>               removes the file (with its sidecar) or folder.
// Started with user and password, every request must carry that Basic Authorization header, or gets 401.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DamServer
{
    public static class Server
    {
        private const string Selector = ".infinity.json";
        private const string Sidecar = ".metadata.json";

        /// <summary>
        /// Usage: DamServer &lt;port&gt; &lt;folder&gt; [user:password]. Serves until killed.
        /// </summary>
        public static void Main(string[] args)
        {
            var credentials = args.Length > 2 ? args[2].Split(':', 2) : new string[2];
            Start(args[1], int.Parse(args[0]), credentials[0], credentials.ElementAtOrDefault(1));
            Console.WriteLine($"Serving {Path.GetFullPath(args[1])} at http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves folder at http://127.0.0.1:port/ and http://localhost:port/ until the returned
        /// listener is stopped or disposed.
        /// </summary>
        public static HttpListener Start(string folder, int port, string user = null, string password = null)
        {
            var root = Path.GetFullPath(folder);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            var authorization = user == null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            Task.Run(async () =>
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
                    try
                    {
                        Handle(context, root, authorization);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Reply(context, 500, e.Message);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            });
            return listener;
        }

        /// <summary>
        /// A free loopback port for Start, for tests.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Handle(HttpListenerContext context, string root, string authorization)
        {
            var request = context.Request;
            if (authorization != null && request.Headers["Authorization"] != authorization)
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"DAM\"");
                Reply(context, 401, "Unauthorized");
                return;
            }
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            var method = request.HttpMethod;
            if (method == "POST" && path.EndsWith(".createasset.html"))
            {
                var target = Local(root, path.Substring(0, path.Length - ".createasset.html".Length));
                if (!Directory.Exists(target))
                {
                    Reply(context, 404, "No such folder");
                    return;
                }
                var name = SaveFilePart(request, target);
                Reply(context, name == null ? 400 : 201, name ?? "No part named file");
                return;
            }
            var selected = path.EndsWith(Selector);
            if (selected)
            {
                path = path.Substring(0, path.Length - Selector.Length);
            }
            var local = Local(root, path);
            var exists = local != null && (File.Exists(local) || Directory.Exists(local));
            if (!exists || local.EndsWith(Sidecar))
            {
                Reply(context, 404, "Not found");
            }
            else if (method == "GET" && selected)
            {
                Reply(context, 200, Node(local).ToJsonString(), "application/json");
            }
            else if (method == "GET" && File.Exists(local))
            {
                var bytes = File.ReadAllBytes(local);
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
            else if (method == "DELETE")
            {
                if (Directory.Exists(local))
                {
                    Directory.Delete(local, true);
                }
                else
                {
                    File.Delete(local);
                }
                File.Delete(local + Sidecar);
                Reply(context, 200, "Deleted");
            }
            else
            {
                Reply(context, 405, "Method not allowed");
            }
        }

        /// <summary>
        /// The file or folder a URL path names, or null when it lies outside the served folder.
        /// </summary>
        private static string Local(string root, string path)
        {
            var local = Path.GetFullPath(Path.Combine(root, path.Trim('/')));
            return local == root || local.StartsWith(root + Path.DirectorySeparatorChar) ? local : null;
        }

        private static JsonObject Node(string local)
        {
            var node = new JsonObject();
            var sidecar = local + Sidecar;
            if (Directory.Exists(local))
            {
                node["jcr:primaryType"] = "sling:Folder";
                foreach (var entry in Directory.GetFileSystemEntries(local).Where(e => !e.EndsWith(Sidecar)).OrderBy(e => e, StringComparer.Ordinal))
                {
                    node[Path.GetFileName(entry)] = Node(entry);
                }
            }
            else
            {
                node["jcr:primaryType"] = "dam:Asset";
            }
            if (File.Exists(sidecar) || !Directory.Exists(local))
            {
                node["jcr:content"] = new JsonObject
                {
                    ["jcr:primaryType"] = "dam:AssetContent",
                    ["metadata"] = File.Exists(sidecar) ? JsonNode.Parse(File.ReadAllText(sidecar)) : new JsonObject()
                };
            }
            return node;
        }

        /// <summary>
        /// Stores the multipart part named "file" in folder; returns its file name, or null without such a part.
        /// </summary>
        private static string SaveFilePart(HttpListenerRequest request, string folder)
        {
            var boundary = Encoding.ASCII.GetBytes("\r\n--" + MediaTypeHeaderValue.Parse(request.ContentType).Parameters.First(p => p.Name == "boundary").Value.Trim('"'));
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            // A leading CRLF lets the first delimiter be found like the others.
            var data = Encoding.ASCII.GetBytes("\r\n").Concat(body.ToArray()).ToArray();
            var start = data.AsSpan().IndexOf(boundary);
            while (start >= 0)
            {
                var partStart = start + boundary.Length + 2;
                var length = data.AsSpan(partStart).IndexOf(boundary);
                if (length < 0)
                {
                    break;
                }
                var part = data.AsSpan(partStart, length);
                var headerEnd = part.IndexOf("\r\n\r\n"u8);
                var disposition = Encoding.UTF8.GetString(part.Slice(0, headerEnd)).Split("\r\n")
                    .Where(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
                    .Select(h => ContentDispositionHeaderValue.Parse(h.Substring("Content-Disposition:".Length).Trim()))
                    .FirstOrDefault();
                if (disposition != null && disposition.Name?.Trim('"') == "file")
                {
                    var name = Path.GetFileName((disposition.FileNameStar ?? disposition.FileName).Trim('"'));
                    File.WriteAllBytes(Path.Combine(folder, name), part.Slice(headerEnd + 4).ToArray());
                    return name;
                }
                start = partStart + length;
            }
            return null;
        }

        private static void Reply(HttpListenerContext context, int status, string text, string contentType = "text/plain")
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
