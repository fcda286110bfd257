/*
 * End-to-end tests that run the library in this process as peer A, call MsgSrv directly and check
 * results in the shared Network fixture. The checked results are packets and presence changes from
 * MsgEvents, plus the stdout lines of peers B and C and of the stub server. Peers are driven by
 * writing commands such as text, send, accept, cancel and quit to their stdin. Every test shares
 * the one Network, so tests that change MsgConfig restore it in finally. Events.Take removes what
 * it matches, so one event cannot satisfy two waits.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Galrarix.Net.Tests
{
    /// <summary>
    /// One test a job of the library, through MsgSrv and MsgEvents as a host program joins them.
    /// </summary>
    [Collection("network")]
    public class JobTests
    {
        readonly Network net;

        public JobTests(Network net)
        {
            this.net = net;
        }

        /// <summary>
        /// Records each report as msgid, the second value, sent length and total, and drops the
        /// error message. A finished transfer shows sent equal to total. In the cancel tests the
        /// second value is -2 on the side that cancelled and -1 on the other side.
        /// </summary>
        static FileProgressEventHandler Into(Events<long[]> progress)
        {
            return (msgid, bytePerSecond, sendLength, totalLength, errorMessage) => progress.Add(new[] { msgid, bytePerSecond, sendLength, totalLength });
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds and fails after the deadline. IOException,
        /// including FileNotFoundException, is swallowed because the copy may not exist yet or may
        /// still be locked.
        /// </summary>
        static void Eventually(Func<bool> condition, int seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    if (condition()) return;
                }
                catch (IOException)
                {
                }
                Assert.True(DateTime.Now < until, "not so after " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        static void SameFile(string path, string copy)
        {
            // Compares byte for byte, retried because the copy may still be growing when progress
            // reports completion.
            Eventually(() => File.ReadAllBytes(path).SequenceEqual(File.ReadAllBytes(copy)));
        }

        static string Text(MsgPacket packet)
        {
            return packet.Content == null ? "" : Encoding.UTF8.GetString(packet.Content);
        }

        [Fact]
        public void StartAndPresence()
        {
            using (var b = net.StartPeer("B", 0))
            {
                // Started with ID 0 (LAN only), the peer reports a negative ID, which the tests
                // then use to address it.
                Assert.True(b.Id < 0);
                // A's answer to B's broadcast tells B at once, without waiting for A's next broadcast (every 10 s)
                b.Lines.Take(line => line == "online " + Network.A + " 10.98.1.2:7100", 3);
                Assert.Equal(new IPEndPoint(IPAddress.Parse("10.98.1.2"), 7100), MsgConfig.LocalIPEndPoint);
            }
        }

        [Fact]
        public void SilentPeerGoesOffline()
        {
            var b = net.StartPeer("B", 0);
            b.Dispose();
            // B is killed without any goodbye, so A has to notice the silence itself; hence the 50
            // s wait instead of the usual 15.
            net.Presence.Take(line => line == "offline " + b.Id + " 10.98.1.3:7100", 50);
        }

        [Fact]
        public void LanTextAndBroadcast()
        {
            using (var b = net.StartPeer("B", 0))
            {
                var completed = new Events<string>();
                MsgSrv.SendText("hello B", b.Id, completed.Add);
                b.Lines.Take(line => line.StartsWith("message 发送文本 11 ") && line.EndsWith(" hello B"));
                completed.Take(answer => answer == MsgSrv.R_OK);

                b.Send("text 11 hello A");
                b.Lines.Take(line => line == "completed [1]");
                var packet = net.Packets.Take(p => p.SendID == b.Id && Text(p) == "hello A");
                Assert.Equal(MsgType.发送文本, packet.Type);
                // The one matching packet was taken above, so a count of zero shows it arrived
                // once and not twice.
                Assert.Equal(0, net.Packets.Count(p => p.ID == packet.ID));

                b.Send("broadcast to all");
                net.Packets.Take(p => p.SendID == b.Id && Text(p) == "to all");
                MsgSrv.SendBroadcast(MsgType.发送文本, "from A");
                b.Lines.Take(line => line.StartsWith("message 发送文本 11 ") && line.EndsWith(" from A"));

                b.Dispose();
                // With B gone, sending to its ID reports R_ERROR through the callback instead of
                // throwing.
                MsgSrv.SendText("anyone?", b.Id, completed.Add);
                completed.Take(answer => answer == MsgSrv.R_ERROR);
            }
        }

        [Fact]
        public void LanFileBothWays()
        {
            using (var b = net.StartPeer("B", 0))
            {
                // 202577 bytes, which is 150 times 1350 plus 77, so the length is not a multiple
                // of 1350.
                var path = net.NewFile(1350 * 150 + 77);
                var reader = File.OpenRead(path); // a file that another reader holds open is sent too
                var progress = new Events<long[]>();
                var msgId = MsgSrv.SendFileSendNotice(path, b.Id, Into(progress));
                Assert.True(MsgSrv.IsFileTransmission);
                // B's notice line gives sender, message ID, length and bare file name; the folder
                // is not passed along.
                b.Lines.Take(line => line == "file 11 " + msgId + " " + (1350 * 150 + 77) + " " + Path.GetFileName(path));
                b.Send("accept " + msgId + " " + path + ".copy");
                // Sent length equal to the total of 202577 marks the end on A's side.
                progress.Take(p => p[2] == p[3] && p[3] == 1350 * 150 + 77);
                b.Lines.Take(line => line.StartsWith("progress " + msgId + " ") && line.Contains(" 202577/202577 "));
                SameFile(path, path + ".copy");
                reader.Close();

                var small = net.NewFile(100);
                b.Send("send 11 " + small);
                var notice = net.Packets.Take(p => p.Type == MsgType.SendFile && p.SendID == b.Id);
                // The notice content holds the length at bytes 16 to 23 and the UTF-8 file name
                // from byte 24 to the end.
                Assert.Equal(100, notice.GetFileLength());
                Assert.Equal(Path.GetFileName(small), Encoding.UTF8.GetString(notice.Content, 24, notice.Content.Length - 24));
                var received = new Events<long[]>();
                MsgSrv.SendFileStartReceNotice(notice.ID, small + ".copy", Into(received));
                received.Take(p => p[2] == 100 && p[3] == 100);
                b.Lines.Take(line => line.StartsWith("progress " + notice.ID + " ") && line.Contains(" 100/100 "));
                SameFile(small, small + ".copy");
                Eventually(() => !MsgSrv.IsFileTransmission);
            }
        }

        [Fact]
        public void ServerMessagesAndNeedLogin()
        {
            // C sits across the router from A, so its text reaches A through the stub server.
            net.PeerC.Send("text 11 hello A");
            var packet = net.Packets.Take(p => p.SendID == Network.C && Text(p) == "hello A");
            Assert.Equal(MsgType.发送文本, packet.Type);
            net.PeerC.Lines.Take(line => line == "completed [1]");

            var completed = new Events<string>();
            MsgSrv.SendText("hello C", Network.C, completed.Add);
            completed.Take(answer => answer == MsgSrv.R_OK);
            net.PeerC.Lines.Take(line => line.StartsWith("message 发送文本 11 ") && line.EndsWith(" hello C"));

            // ID 44 is not among the IDs the server was started with, so the server answers
            // R_NeedLogin. B then reports 连接断开, and its send completes with [-1].
            using (var b = net.StartPeer("B", 44))
            {
                b.Lines.Take(line => line.StartsWith("message 连接断开 "));
                b.Send("text 33 hello C");
                b.Lines.Take(line => line == "completed [-1]");
            }
        }

        [Fact]
        public void SendToServer()
        {
            var done = new Events<string>();
            MsgSrv.SendToServer(MsgType.发送文本, "hello server", () => done.Add(MsgSrv.R_OK));
            done.Take(answer => true);
            // The stub server logs each send as type, sender -> receiver, so this line shows A's
            // message addressed to 0.
            net.Server.Lines.Take(line => line.EndsWith(" 11 -> 0"));

            // 44 is not signed in, so the send throws. MyID is put back in finally because later
            // tests share this process's static state.
            MsgConfig.MyID = 44;
            try
            {
                Assert.Throws<Exception>(() => MsgSrv.SendToServer(MsgType.发送文本, "not signed in"));
            }
            finally
            {
                MsgConfig.MyID = Network.A;
            }
        }

        [Fact]
        public void InternetFileBothWays()
        {
            var path = net.NewFile(1350 * 100 + 5);
            net.PeerC.Send("send 11 " + path);
            var notice = net.Packets.Take(p => p.Type == MsgType.SendFile && p.SendID == Network.C);
            // The stub server writes into the notice the UDP endpoint it recorded from C's
            // TestOnline, here C's address 10.98.2.2.
            Assert.Equal(IPAddress.Parse("10.98.2.2"), notice.GetIPEndPoint().Address);
            var progress = new Events<long[]>();
            MsgSrv.SendFileStartReceNotice(notice.ID, path + ".copy", Into(progress));
            Assert.True(MsgSrv.IsFileTransmission);
            progress.Take(p => p[2] == p[3] && p[3] == 1350 * 100 + 5);
            net.PeerC.Lines.Take(line => line.StartsWith("progress " + notice.ID + " ") && line.Contains(" 135005/135005 "));
            SameFile(path, path + ".copy");

            var small = net.NewFile(1000);
            var sent = new Events<long[]>();
            var msgId = MsgSrv.SendFileSendNotice(small, Network.C, Into(sent));
            net.PeerC.Lines.Take(line => line.StartsWith("file 11 " + msgId + " 1000 "));
            net.PeerC.Send("accept " + msgId + " " + small + ".copy");
            sent.Take(p => p[2] == 1000 && p[3] == 1000);
            SameFile(small, small + ".copy");
            Eventually(() => !MsgSrv.IsFileTransmission);
        }

        [Fact]
        public void CancelOnLan()
        {
            using (var b = net.StartPeer("B", 0))
            {
                var progress = new Events<long[]>();
                // A cancels before B accepts, so no data has moved yet.
                var msgId = MsgSrv.SendFileSendNotice(net.NewFile(5000), b.Id, Into(progress));
                b.Lines.Take(line => line.StartsWith("file 11 " + msgId + " "));
                MsgSrv.CancelFileTrans(msgId, true);
                progress.Take(p => p[0] == msgId && p[1] == -2);
                b.Lines.Take(line => line.StartsWith("message FileCancel 11 " + msgId));

                // 16,000,000 bytes keeps the transfer running long enough for B to cancel after
                // its first progress line.
                var big = net.NewFile(16000000);
                msgId = MsgSrv.SendFileSendNotice(big, b.Id, Into(progress));
                b.Lines.Take(line => line.StartsWith("file 11 " + msgId + " "));
                b.Send("accept " + msgId + " " + big + ".copy");
                b.Lines.Take(line => line.StartsWith("progress " + msgId + " "));
                b.Send("cancel " + msgId);
                b.Lines.Take(line => line.StartsWith("progress " + msgId + " -2 "));
                progress.Take(p => p[0] == msgId && p[1] == -1);
                Eventually(() => !MsgSrv.IsFileTransmission);
            }
        }

        [Fact]
        public void CancelThroughServer()
        {
            net.PeerC.Send("send 11 " + net.NewFile(5000));
            var notice = net.Packets.Take(p => p.Type == MsgType.SendFile && p.SendID == Network.C);
            // C withdraws its own offer before A answers, and A then gets a CancelFile packet
            // carrying the offer's ID.
            net.PeerC.Send("cancel " + notice.ID);
            net.PeerC.Lines.Take(line => line.StartsWith("progress " + notice.ID + " -2 "));
            net.Packets.Take(p => p.Type == MsgType.CancelFile && p.ID == notice.ID);

            var big = net.NewFile(16000000);
            var progress = new Events<long[]>();
            var msgId = MsgSrv.SendFileSendNotice(big, Network.C, Into(progress));
            net.PeerC.Lines.Take(line => line.StartsWith("file 11 " + msgId + " "));
            net.PeerC.Send("accept " + msgId + " " + big + ".copy");
            net.PeerC.Lines.Take(line => line.StartsWith("progress " + msgId + " "));
            // This is the reverse of the LAN case: A cancels, so A reports -2 and C reports -1.
            MsgSrv.CancelFileTrans(msgId, true);
            progress.Take(p => p[0] == msgId && p[1] == -2);
            net.PeerC.Lines.Take(line => line.StartsWith("progress " + msgId + " -1 "));
            Eventually(() => !MsgSrv.IsFileTransmission);
        }

        [Fact]
        public void SmallFileThroughServerAndOnLan()
        {
            var path = net.NewFile(3000);
            // For C, reached through the server, the file is uploaded under key-c into the stub's
            // uploads folder, since its working directory is Folder. C then gets a 公文传输完成 message
            // ending with the key.
            MsgSrv.SendSmallFileCompleteNotice(path, "key-c", Network.C);
            net.PeerC.Lines.Take(line => line.StartsWith("message 公文传输完成 11 ") && line.EndsWith(" key-c"));
            SameFile(path, Path.Combine(net.Folder, "uploads", "key-c"));

            using (var b = net.StartPeer("B", 0))
            {
                var progress = new Events<long[]>();
                // For B on the LAN, the same call offers the file directly, named after the key
                // with .mdtemp added. Field 2 of B's line is the message ID to accept.
                MsgSrv.SendSmallFileCompleteNotice(path, "key-b", b.Id, Into(progress));
                var notice = b.Lines.Take(line => line.StartsWith("file 11 ") && line.EndsWith(" 3000 key-b.mdtemp"));
                b.Send("accept " + notice.Split(' ')[2] + " " + path + ".copy");
                progress.Take(p => p[2] == 3000 && p[3] == 3000);
                SameFile(path, path + ".copy");
            }
        }

        [Fact]
        public void CloseCancelsTransfersAndGoesOffline()
        {
            using (var b = net.StartPeer("B", Network.B))
            {
                b.Send("send 11 " + net.NewFile(5000));
                var notice = net.Packets.Take(p => p.Type == MsgType.SendFile && p.SendID == Network.B);
                // Quitting with an offer pending sends CancelFile for that offer, shows B offline
                // to A and logs a send from 22 to 0 at the server. B then prints closed [1].
                b.Send("quit");
                net.Packets.Take(p => p.Type == MsgType.CancelFile && p.ID == notice.ID);
                net.Presence.Take(line => line == "offline " + Network.B + " 10.98.1.3:7100");
                net.Server.Lines.Take(line => line.EndsWith(" 22 -> 0"));
                b.Lines.Take(line => line == "closed [1]");
            }
        }

        [Fact]
        public void ErrorPaths()
        {
            // An empty path and a missing file fail at once with their own exception types.
            // Receiving for an unknown message ID throws a plain Exception.
            Assert.Throws<ArgumentNullException>(() => MsgSrv.SendFileSendNotice("", Network.C));
            Assert.Throws<FileNotFoundException>(() => MsgSrv.SendFileSendNotice(Path.Combine(net.Folder, "missing"), Network.C));
            Assert.Throws<Exception>(() => MsgSrv.SendFileStartReceNotice(12345, Path.Combine(net.Folder, "missing")));

            var server = MsgConfig.ServerIPEndPoint;
            // Port 1 on the server's address, where the stub does not listen, makes the offer fail
            // with a plain Exception.
            MsgConfig.ServerIPEndPoint = new IPEndPoint(server.Address, 1);
            try
            {
                Assert.Throws<Exception>(() => MsgSrv.SendFileSendNotice(net.NewFile(10), Network.C));
            }
            finally
            {
                MsgConfig.ServerIPEndPoint = server;
            }

            // A killed LAN peer makes the offer throw too, and none of the failed offers leaves a
            // transfer marked as running.
            var b = net.StartPeer("B", 0);
            b.Dispose();
            Assert.Throws<Exception>(() => MsgSrv.SendFileSendNotice(net.NewFile(10), b.Id));
            Assert.False(MsgSrv.IsFileTransmission);
        }
    }
}
