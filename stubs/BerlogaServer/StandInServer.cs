// Stand-in for the BEERлога chat and file-storage server: the three calls the client makes, served
// for real on 127.0.0.1 from a data folder. Rooms are the subfolders of <data>/rooms ("Общая волна"
// always exists); storage is <data>/storage. Every call must carry the token given at start.
// Usage: BerlogaServer.exe <port> <data folder> <token>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace BerlogaServer
{
    public class StandInServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _rooms;
        private readonly string _storage;
        private readonly string _token;

        public StandInServer(int port, string dataDir, string token)
        {
            _rooms = Path.Combine(dataDir, "rooms");
            _storage = Path.Combine(dataDir, "storage");
            _token = token;
            Directory.CreateDirectory(Path.Combine(_rooms, "Общая волна"));
            Directory.CreateDirectory(_storage);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            new StandInServer(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { _listener.Close(); }

        private void Handle(HttpListenerContext ctx)
        {
            string raw = ctx.Request.RawUrl;
            int q = raw.IndexOf('?');
            NameValueCollection query = HttpUtility.ParseQueryString(q < 0 ? "" : raw.Substring(q + 1), Encoding.UTF8);
            string path = q < 0 ? raw : raw.Substring(0, q);
            int status = 200;
            string body = "{\"ok\":true}";

            if (query["token"] != _token) status = 401;
            else if (path == "/api/chat/rooms-list")
            {
                var rooms = Directory.GetDirectories(_rooms).Select(d => new Dictionary<string, string> { { "name", Path.GetFileName(d) } });
                body = new JavaScriptSerializer().Serialize(new { rooms = rooms });
            }
            else if (path == "/api/chat/quick-send-file")
            {
                string room = Path.Combine(_rooms, query["room"] ?? "");
                if (Directory.Exists(room)) Save(ctx.Request, Path.Combine(room, query["name"]));
                else status = 404;
            }
            else if (path == "/api/storage/upload")
            {
                string dir = Path.Combine(_storage, query["path"] ?? "");
                Directory.CreateDirectory(dir);
                Save(ctx.Request, Path.Combine(dir, query["name"]));
            }
            else status = 404;

            if (status != 200) body = "{\"error\":" + status + "}";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static void Save(HttpListenerRequest request, string file)
        {
            using (FileStream fs = File.Create(file)) request.InputStream.CopyTo(fs);
        }
    }
}
