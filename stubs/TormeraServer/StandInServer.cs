// A plain stand-in of the Tormera server, not the real one: it checks the signature that
// TormeraViewsSignature makes and keeps JSON documents in memory by the address's path.
// Start it with: dotnet run --project stubs/TormeraServer -- http://127.0.0.1:8080/
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TormeraServer
{
    public class StandInServer : IDisposable
    {
        // the same placeholders as TormeraViewsSignature
        const string AAI = "YOUR_APP_ID";
        const string AID_UID = "00000000-0000-0000-0000-000000000000";
        const string ASK = "00000000000000000000000000000000";

        readonly HttpListener listener = new HttpListener();
        readonly ConcurrentDictionary<string, string> documents = new ConcurrentDictionary<string, string>();

        public StandInServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            try
            {
                while (true)
                {
                    Answer(await listener.GetContextAsync());
                }
            }
            catch (Exception) when (!listener.IsListening)
            {
                // stopped by Dispose
            }
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string body = null;
            int status = 200;

            if (!SignatureMatches(request))
                status = 401;
            else if (request.HttpMethod == "PUT" || request.HttpMethod == "POST")
                body = documents[path] = ReadBody(request);
            else if (request.HttpMethod == "GET")
                documents.TryGetValue(path, out body);
            else if (request.HttpMethod == "DELETE")
                documents.TryRemove(path, out body);
            else
                status = 405;

            if (status == 200 && body == null)
                status = 404;
            if (status != 200)
            {
                string why = status switch { 401 => "the signature does not match", 404 => "no document at this address", _ => "method not allowed" };
                body = $"{{\"type\":\"custom\",\"errorno\":{status},\"description\":\"{why}\"}}";
            }

            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Close(Encoding.UTF8.GetBytes(body), false);
        }

        static bool SignatureMatches(HttpListenerRequest request)
        {
            string stringToSign = request.RawUrl + request.Headers["X-AID-Timestamp"] + request.Headers["X-AID-UID"];
            byte[] signature = HMACSHA512.HashData(Convert.FromHexString(ASK), Encoding.UTF8.GetBytes(stringToSign));
            return request.Headers["X-AID-UID"] == AID_UID
                && request.Headers["Authorization"] == "AAI512 " + AAI + ":" + Convert.ToBase64String(signature);
        }

        static string ReadBody(HttpListenerRequest request)
        {
            Stream body = request.InputStream;
            if (request.Headers["Content-Encoding"] == "gzip")
            {
                body = new GZipStream(body, CompressionMode.Decompress);
            }
            using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            using (new StandInServer(args[0]))
            {
                Console.WriteLine("Tormera stand-in server listening on " + args[0] + " (Ctrl+C stops it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
