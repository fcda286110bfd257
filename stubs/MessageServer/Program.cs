// Stand-in for the message server (消息服务器替身), for trying and testing the library: it is not the real server.
// Sign-in is stood in for by the user IDs on the command line: MessageServer.exe PORT ID...
// HTTP on PORT (all addresses): POST /send, POST /wait?timeout=MS (long poll), POST /upload/KEY (kept in ./uploads);
// UDP on PORT: answers TestOnline and remembers the endpoint it came from, for hole punching.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Galrarix.Net.Stubs
{
    static class Program
    {
        static HashSet<int> signedIn;
        static readonly Dictionary<int, List<MsgPacket>> queues = new Dictionary<int, List<MsgPacket>>();
        static readonly Dictionary<string, IPEndPoint> endPoints = new Dictionary<string, IPEndPoint>();

        static void Main(string[] args)
        {
            var port = int.Parse(args[0]);
            signedIn = new HashSet<int>(args.Skip(1).Select(int.Parse));
            Directory.CreateDirectory("uploads");
            var udp = new UdpClient(port);
            new Thread(() => Rendezvous(udp)) { IsBackground = true }.Start();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on " + port);
            while (true)
            {
                var context = listener.GetContext();
                new Thread(() => Handle(context)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// 回应 TestOnline，记下对方的地址
        /// </summary>
        static void Rendezvous(UdpClient udp)
        {
            while (true)
            {
                var ep = new IPEndPoint(IPAddress.Any, 0);
                var packet = MsgPacket.ToPacket(udp.Receive(ref ep));
                if (packet == null || packet.Type != MsgType.TestOnline) continue;
                lock (endPoints) endPoints[packet.ID + "/" + packet.SendID] = ep;
                var back = new MsgPacket(packet.ID) { Type = MsgType.Back }.ToBytes();
                udp.Send(back, back.Length, ep);
            }
        }

        static void Handle(HttpListenerContext context)
        {
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var path = context.Request.Url.AbsolutePath;
            var packet = MsgPacket.ToPacket(body.ToArray());
            List<MsgPacket> taken = null;
            string answer;
            if (path.StartsWith("/upload/"))
            {
                File.WriteAllBytes(Path.Combine("uploads", Path.GetFileName(Uri.UnescapeDataString(path.Substring(8)))), body.ToArray());
                answer = MsgSrv.R_OK;
            }
            else if (packet == null) answer = MsgSrv.R_ERROR;
            else if (!signedIn.Contains(packet.SendID)) answer = MsgSrv.R_NeedLogin;
            else if (path == "/send") answer = Send(packet);
            else answer = string.Join(";", taken = Wait(packet.SendID, int.Parse(context.Request.QueryString["timeout"] ?? "0")));
            var datas = Encoding.UTF8.GetBytes(answer);
            try
            {
                context.Response.OutputStream.Write(datas, 0, datas.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("answer lost: " + ex.Message);
                if (taken != null) Enqueue(packet.SendID, taken);
            }
        }

        static string Send(MsgPacket packet)
        {
            Console.WriteLine("{0} {1} -> {2}", packet.Type, packet.SendID, packet.ReceID);
            if (packet.Type == MsgType.SendFile || packet.Type == MsgType.BeginSendFile)
            {
                IPEndPoint ep;
                lock (endPoints) endPoints.TryGetValue(packet.ID + "/" + packet.SendID, out ep);
                if (ep != null)
                {
                    Array.Copy(ep.Address.GetAddressBytes(), 0, packet.Content, 0, 4);
                    Array.Copy(BitConverter.GetBytes(ep.Port), 0, packet.Content, 8, 4);
                }
            }
            Enqueue(packet.ReceID, new[] { packet });
            return MsgSrv.R_OK;
        }

        static void Enqueue(int userId, IEnumerable<MsgPacket> packets)
        {
            lock (queues)
            {
                if (!queues.ContainsKey(userId)) queues[userId] = new List<MsgPacket>();
                queues[userId].AddRange(packets);
                Monitor.PulseAll(queues);
            }
        }

        /// <summary>
        /// 长轮询：有消息即返回，否则最多等待20秒（且短于客户端的超时）后返回空
        /// </summary>
        static List<MsgPacket> Wait(int userId, int timeout)
        {
            var until = DateTime.Now.AddMilliseconds(Math.Min(20000, timeout / 2));
            lock (queues)
            {
                List<MsgPacket> list;
                while (!queues.TryGetValue(userId, out list) || list.Count == 0)
                {
                    var left = until - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(queues, left)) return new List<MsgPacket>();
                }
                queues.Remove(userId);
                return list;
            }
        }
    }
}
