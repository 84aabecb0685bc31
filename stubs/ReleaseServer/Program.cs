// Stand-in for the release web server the installer downloads from (stubs/ReleaseServer).
// Serves the files of one folder on http://127.0.0.1:<port>/ by name, and the root with
// "list-type=2" in its query as the bucket listing that TempusVersion.EnumerateAvailable reads.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace ReleaseServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out int port))
            {
                Console.Error.WriteLine("usage: ReleaseServer <folder> <port>");
                return 2;
            }

            string folder = Path.GetFullPath(args[0]);
            string prefix = $"http://127.0.0.1:{port}/";

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Release server listening on {prefix} serving {folder}");

            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Serve(context, folder));
            }

            return 0;
        }

        private static void Serve(HttpListenerContext context, string folder)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;

            try
            {
                string path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
                string query = request.Url.Query;

                if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD")
                    Send(response, 405, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Method not allowed\n"), request);
                else if (path == "/" && query.Contains("list-type=2"))
                    Send(response, 200, "application/xml", Encoding.UTF8.GetBytes(Listing(folder)), request);
                else
                    SendFile(response, folder, path.TrimStart('/'), request);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{request.HttpMethod} {request.Url} failed: {ex.Message}");
            }
            finally
            {
                response.Close();
            }

            Console.WriteLine($"{request.HttpMethod} {request.Url?.PathAndQuery} {response.StatusCode}");
        }

        private static void SendFile(HttpListenerResponse response, string folder, string name, HttpListenerRequest request)
        {
            // Only the files directly in the folder, by their plain name.
            string file = Path.Combine(folder, name);

            if (name.Length == 0 || name != Path.GetFileName(name) || !File.Exists(file))
            {
                Send(response, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found\n"), request);
                return;
            }

            response.StatusCode = 200;
            response.ContentType = ContentType(name);

            using (FileStream stream = File.OpenRead(file))
            {
                response.ContentLength64 = stream.Length;

                if (request.HttpMethod == "GET")
                    stream.CopyTo(response.OutputStream);
            }
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body, HttpListenerRequest request)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;

            if (request.HttpMethod == "GET")
                response.OutputStream.Write(body, 0, body.Length);
        }

        private static string ContentType(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".zip": return "application/zip";
                case ".txt": return "text/plain; charset=utf-8";
                case ".xml": return "application/xml";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// An S3 ListObjectsV2 answer for every file of the folder, keys in ordinal order.
        /// The installer reads the Key of each Contents element under the root.
        /// </summary>
        private static string Listing(string folder)
        {
            var files = new DirectoryInfo(folder).GetFiles()
                .OrderBy(x => x.Name, StringComparer.Ordinal)
                .ToList();

            var xml = new StringBuilder();
            xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            xml.Append("<ListBucketResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\">\n");
            xml.Append("  <Name>releases</Name>\n");
            xml.Append("  <Prefix></Prefix>\n");
            xml.Append($"  <KeyCount>{files.Count}</KeyCount>\n");
            xml.Append("  <MaxKeys>1000</MaxKeys>\n");
            // The answer always lists every file of the folder with IsTruncated false, and the
            // query's prefix, max-keys and continuation-token are ignored. S3 ListObjectsV2
            // returns at most max-keys keys (1000 by default) per answer and sets IsTruncated true
            // with a NextContinuationToken when more remain. Each Contents element here also lacks
            // the ETag that S3 includes.
            xml.Append("  <IsTruncated>false</IsTruncated>\n");

            foreach (FileInfo file in files)
            {
                xml.Append("  <Contents>\n");
                xml.Append($"    <Key>{SecurityElement.Escape(file.Name)}</Key>\n");
                xml.Append($"    <LastModified>{file.LastWriteTimeUtc:yyyy-MM-ddTHH:mm:ss.fffZ}</LastModified>\n");
                xml.Append($"    <Size>{file.Length}</Size>\n");
                xml.Append("    <StorageClass>STANDARD</StorageClass>\n");
                xml.Append("  </Contents>\n");
            }

            xml.Append("</ListBucketResult>\n");
            return xml.ToString();
        }
    }
}
