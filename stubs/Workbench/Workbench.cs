// Stand-in for the teacher's workbench (工作台), the server that commands the classroom receivers; it is not part of this
// repository. It holds one room, pairs receivers by a six-digit code, streams the teacher's events to them, answers their
// heartbeats, records their receipts and serves files for image notices. Main is a console around it: each input line
// "EVENT JSON" is what the teacher sends. The tests use the same class in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ClassSpeaker
{
    public sealed class Workbench
    {
        public readonly int Port;
        public readonly string Code = new Random().Next(0, 1000000).ToString("000000");
        private readonly string room, files;
        private readonly object gate = new object();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly List<HttpListenerResponse> streams = new List<HttpListenerResponse>();
        private readonly List<Dictionary<string, object>> receipts = new List<Dictionary<string, object>>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private object board;
        private HttpListener listener;
        private Timer ping;

        public Workbench(int port, string roomName, string fileFolder)
        {
            if (port == 0) { TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
            Port = port; room = roomName; files = fileFolder;
        }

        public List<Dictionary<string, object>> Receipts { get { lock (gate) return receipts.ToList(); } }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            HttpListener current = listener;
            new Thread(delegate()
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = current.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(delegate { try { Handle(context); } catch (Exception) { context.Response.Abort(); } });
                }
            }) { IsBackground = true }.Start();
            ping = new Timer(delegate { Write(": ping\n\n"); }, null, 15000, 15000);
        }

        public void Stop()
        {
            ping.Dispose();
            lock (gate) { foreach (HttpListenerResponse stream in streams) stream.Abort(); streams.Clear(); }
            listener.Close();
        }

        /// The teacher's side: sends one event to every open stream.
        public void Send(string name, string data)
        {
            Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(string.IsNullOrWhiteSpace(data) ? "{}" : data);
            if (name == "notice")
            {
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                if (!d.ContainsKey("id")) d["id"] = Guid.NewGuid().ToString("N");
                if (!d.ContainsKey("createdAt")) d["createdAt"] = now;
                if (!d.ContainsKey("expiresAt")) d["expiresAt"] = now + 600000;
            }
            if (name == "board") { board = d; d = Room(); }
            if (name == "unpaired") lock (gate) tokens.Clear();
            Write("event: " + name + "\ndata: " + json.Serialize(d) + "\n\n");
        }

        private Dictionary<string, object> Room() { return new Dictionary<string, object> { { "name", room }, { "board", board } }; }

        private void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (gate)
                foreach (HttpListenerResponse stream in streams.ToArray())
                {
                    try { stream.OutputStream.Write(bytes, 0, bytes.Length); stream.OutputStream.Flush(); }
                    catch (Exception) { streams.Remove(stream); }
                }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath, auth = request.Headers["Authorization"] ?? "";
            bool known; lock (gate) known = auth.StartsWith("Bearer ") && tokens.Contains(auth.Substring(7));
            Dictionary<string, object> body = null;
            if (request.HttpMethod == "POST") using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            if (path == "/api/pair")
            {
                if (Convert.ToString(body["code"]) != Code) { Answer(context, 400, new { error = "连接码错误" }); return; }
                string token = Guid.NewGuid().ToString("N");
                lock (gate) tokens.Add(token);
                Answer(context, 200, new { token = token, id = Guid.NewGuid().ToString("N"), room = Room() });
            }
            else if (path.StartsWith("/api/receiver/") && !known) Answer(context, 401, new { error = "设备未配对" });
            else if (path == "/api/receiver/events")
            {
                HttpListenerResponse response = context.Response;
                response.ContentType = "text/event-stream"; response.SendChunked = true;
                byte[] hello = Encoding.UTF8.GetBytes("event: connected\ndata: " + json.Serialize(new { serverTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds, room = Room() }) + "\n\n");
                lock (gate) { response.OutputStream.Write(hello, 0, hello.Length); response.OutputStream.Flush(); streams.Add(response); }
            }
            else if (path == "/api/receiver/heartbeat") Answer(context, 200, new { room = Room() });
            else if (path == "/api/receiver/ack")
            {
                lock (gate) receipts.Add(body);
                Console.WriteLine("ack " + json.Serialize(body));
                Answer(context, 200, new { });
            }
            else
            {
                string file = Path.Combine(files, Uri.UnescapeDataString(path).TrimStart('/'));
                if (request.HttpMethod != "GET" || !File.Exists(file)) { Answer(context, 404, new { error = "not found" }); return; }
                byte[] bytes = File.ReadAllBytes(file);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context, int status, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(value));
            context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static void Main(string[] args)
        {
            int port = 4187; string room = "三年二班", files = Directory.GetCurrentDirectory();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--room") room = args[i + 1];
                if (args[i] == "--files") files = Path.GetFullPath(args[i + 1]);
            }
            Workbench workbench = new Workbench(port, room, files);
            workbench.Start();
            Console.WriteLine("工作台替身 http://127.0.0.1:" + port + "/ · " + room + " · 连接码 " + workbench.Code);
            Console.WriteLine("每行输入一个事件：notice {\"text\":\"…\"}、board {…}、cancel {\"noticeIds\":[…]}、unpaired {}、session-replaced {}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim(); if (line.Length == 0) continue;
                int space = line.IndexOf(' ');
                try { workbench.Send(space < 0 ? line : line.Substring(0, space), space < 0 ? "{}" : line.Substring(space + 1)); }
                catch (Exception ex) { Console.WriteLine("无法发送：" + ex.Message); }
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
