/*
 * Builds the running system for the tests. The stub server and peer C run as mono processes in
 * other Linux network namespaces, this process becomes peer A by starting its own message service,
 * and tests start peer B on demand. Host turns a process's stdout into Events and takes commands
 * on stdin. Parallel runs are off for the assembly because every test uses MsgConfig's static
 * state and the one running service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galrarix.Net.Tests
{
    /// <summary>
    /// What events raised; a bounded wait takes the first that matches.
    /// </summary>
    public class Events<T>
    {
        /// <summary>
        /// Guarded by locking the list itself; Add pulses every waiter so each Take rescans.
        /// </summary>
        readonly List<T> items = new List<T>();

        public void Add(T item)
        {
            lock (items)
            {
                items.Add(item);
                Monitor.PulseAll(items);
            }
        }

        /// <summary>
        /// Scans all recorded items on each wake, so events raised before the call still count. The
        /// first match is removed and returned, and unmatched items stay for later Takes.
        /// CallerLineNumber puts the calling test's line into the TimeoutException.
        /// </summary>
        public T Take(Func<T, bool> match, int seconds = 15, [CallerLineNumber] int line = 0)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            lock (items)
            {
                while (true)
                {
                    var index = items.FindIndex(item => match(item));
                    if (index >= 0)
                    {
                        var item = items[index];
                        items.RemoveAt(index);
                        return item;
                    }
                    var left = until - DateTime.Now;
                    if (left <= TimeSpan.Zero) throw new TimeoutException("no such event in " + seconds + " s, line " + line);
                    // Monitor.Wait releases the lock so Add can run. Whether it woke or timed out,
                    // the loop rescans and the deadline check decides.
                    Monitor.Wait(items, left);
                }
            }
        }

        public int Count(Func<T, bool> match)
        {
            lock (items) return items.Count(match);
        }
    }

    /// <summary>
    /// The example or the stub server, run under mono in a test host's network namespace.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly Events<string> Lines = new Events<string>();
        public int Id;
        readonly Process process;

        public Host(string netns, string program, string arguments, string folder)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program);
            // ip netns exec runs mono inside the named namespace. The working directory Folder is
            // where the server's uploads folder ends up.
            process = Process.Start(new ProcessStartInfo("ip", "netns exec " + netns + " mono " + path + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = folder,
            });
            // A thread of its own: Mono's BeginOutputReadLine blocks a thread pool worker, which the library needs
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null) Lines.Add(line);
            }) { IsBackground = true }.Start();
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
        }

        public void Dispose()
        {
            // Kills the process only if it is still running, then waits so it is gone before
            // Dispose returns.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The test process is peer A (10.98.1.2, MyID 11); the stub server runs in S, peer C (MyID 33)
    /// across the router; the tests start peer B (10.98.1.3) as they need it.
    /// </summary>
    public sealed class Network : IDisposable
    {
        /// <summary>
        /// These are the IDs the server is started with as signed in; any other ID, such as 44,
        /// gets R_NeedLogin.
        /// </summary>
        public const int A = 11, B = 22, C = 33, Port = 7800;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "galrarix-tests-" + Guid.NewGuid());
        public readonly Events<MsgPacket> Packets = new Events<MsgPacket>();
        public readonly Events<string> Presence = new Events<string>();
        public readonly Host Server, PeerC;

        public Network()
        {
            // 服务向 255.255.255.255 广播：只在 tests/run.sh 建立的网络命名空间 A 中运行
            var identify = Process.Start(new ProcessStartInfo("ip", "netns identify") { UseShellExecute = false, RedirectStandardOutput = true });
            if (identify.StandardOutput.ReadToEnd().Trim() != "A")
                throw new InvalidOperationException("run these tests with tests/run.sh, in the network namespace A");
            Directory.CreateDirectory(Folder);
            Server = new Host("S", "MessageServer.exe", Port + " " + A + " " + B + " " + C, Folder);
            Server.Lines.Take(line => line.StartsWith("listening"));
            MsgConfig.MyID = A;
            MsgConfig.ServerIPEndPoint = new IPEndPoint(IPAddress.Parse("10.98.1.1"), Port);
            // Handlers are attached before StartMessageService so no early packet or presence
            // event is lost.
            MsgEvents.ReceiveMessageEvent += Packets.Add;
            MsgEvents.LanUserOnlineChangedEvent += (id, ep, isOnline) => Presence.Add((isOnline ? "online " : "offline ") + id + " " + ep);
            MsgSrv.StartMessageService();
            PeerC = StartPeer("C", C);
        }

        /// <summary>
        /// Starts the example as a peer: B on A's LAN, or C across the router.
        /// </summary>
        public Host StartPeer(string netns, int id)
        {
            var peer = new Host(netns, "Example.exe", id + (netns == "C" ? " 10.98.2.1 " : " 10.98.1.1 ") + Port, Folder);
            // "started " is 8 characters, so the rest of the line is the ID; for example, "started
            // -5" gives -5.
            peer.Id = int.Parse(peer.Lines.Take(line => line.StartsWith("started ")).Substring(8));
            // For B, waits until A has seen it online so tests begin with B known on the LAN. C is
            // not on A's LAN.
            if (netns == "B") Presence.Take(line => line == "online " + peer.Id + " 10.98.1.3:7100");
            return peer;
        }

        public string NewFile(int length)
        {
            var path = Path.Combine(Folder, Guid.NewGuid() + ".bin");
            var datas = new byte[length];
            new Random().NextBytes(datas);
            File.WriteAllBytes(path, datas);
            return path;
        }

        public void Dispose()
        {
            // Processes go first, then the local service, then the folder holding everything the
            // tests and the server wrote.
            PeerC.Dispose();
            Server.Dispose();
            MsgSrv.CloseMessageService();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("network")]
    public class NetworkCollection : ICollectionFixture<Network>
    {
    }
}
