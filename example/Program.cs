/*
 * Runs a console host for the message service. It takes the local ID and an optional server
 * endpoint from the arguments and attaches printing handlers to the online and receive events. It
 * then starts the service and dispatches one command per line to MsgSrv until input ends or quit
 * is given. Every transfer command shares the Progress callback.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Galrarix.Net.Example
{
    /// <summary>
    /// 宿主程序示例：启动消息服务，打印事件，每行执行一条命令
    /// </summary>
    static class Program
    {
        const string Usage = "usage: text ID TEXT | broadcast TEXT | server TYPE [EXTRA] | send ID PATH | accept MSGID PATH | cancel MSGID | small ID KEY PATH | quit";

        static void Main(string[] args)
        {
            // UTF-8 without a byte order mark, so non-ASCII message text prints unchanged.
            Console.OutputEncoding = new UTF8Encoding(false);
            // args[0] is required; a missing or non-numeric ID throws here, outside the loop's
            // try, and ends the program.
            MsgConfig.MyID = int.Parse(args[0]);
            // Address and port must both be given; with only two arguments the server endpoint
            // keeps its configured value.
            if (args.Length > 2)
            {
                MsgConfig.ServerIPEndPoint = new IPEndPoint(IPAddress.Parse(args[1]), int.Parse(args[2]));
            }
            MsgEvents.LanUserOnlineChangedEvent += (id, ep, isOnline) => Console.WriteLine("{0} {1} {2}", isOnline ? "online" : "offline", id, ep);
            MsgEvents.ReceiveMessageEvent += msg =>
            {
                // File notices carry 24 binary bytes first, with the length at offset 16, so only
                // the rest is decoded as UTF-8.
                if (msg.Type == MsgType.SendFile)
                    Console.WriteLine("file {0} {1} {2} {3}", msg.SendID, msg.ID, msg.GetFileLength(), Encoding.UTF8.GetString(msg.Content, 24, msg.Content.Length - 24));
                else
                    Console.WriteLine("message {0} {1} {2} {3}", msg.Type, msg.SendID, msg.ID, msg.Content == null ? "" : Encoding.UTF8.GetString(msg.Content));
            };
            MsgSrv.StartMessageService();
            Console.WriteLine("started " + MsgConfig.MyID);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var command = line.Split(' ')[0];
                // The split limit keeps spaces in the last field: "text 5 hello world" gives
                // [text, 5, hello world], and small keeps PATH whole as its fourth piece.
                var words = line.Split(new[] { ' ' }, command == "broadcast" ? 2 : command == "small" ? 4 : 3);
                try
                {
                    switch (command)
                    {
                        case "text":
                            MsgSrv.SendText(words[2], int.Parse(words[1]), answer => Console.WriteLine("completed " + answer));
                            break;
                        case "broadcast":
                            MsgSrv.SendBroadcast(MsgType.发送文本, words[1]);
                            break;
                        case "server":
                            MsgSrv.SendToServer((MsgType)Enum.Parse(typeof(MsgType), words[1]), words.Length > 2 ? words[2] : null, () => Console.WriteLine("server " + MsgSrv.R_OK));
                            break;
                        case "send":
                            Console.WriteLine("sending " + MsgSrv.SendFileSendNotice(words[2], int.Parse(words[1]), Progress));
                            break;
                        case "accept":
                            MsgSrv.SendFileStartReceNotice(long.Parse(words[1]), words[2], Progress);
                            break;
                        case "cancel":
                            MsgSrv.CancelFileTrans(long.Parse(words[1]), true);
                            break;
                        case "small":
                            MsgSrv.SendSmallFileCompleteNotice(words[3], words[2], int.Parse(words[1]), Progress);
                            break;
                        case "quit":
                            // Waits at most 2000 ms for the close callback; R_OK prints only if
                            // the callback fired in time, and Main returns either way.
                            var closed = new ManualResetEvent(false);
                            MsgSrv.CloseMessageService(() => closed.Set());
                            Console.WriteLine("closed " + (closed.WaitOne(2000) ? MsgSrv.R_OK : ""));
                            return;
                        default:
                            Console.WriteLine(Usage);
                            break;
                    }
                }
                catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException)
                {
                    // Too few words or an unparsable number prints usage; an unknown server type
                    // name makes Enum.Parse throw ArgumentException, which reaches the error
                    // branch instead.
                    Console.WriteLine(Usage);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error " + ex.Message);
                }
            }
        }

        static void Progress(long msgid, int bytePerSecond, long sendLength, long totalLength, string errorMessage)
        {
            Console.WriteLine("progress {0} {1} {2}/{3} {4}", msgid, bytePerSecond, sendLength, totalLength, errorMessage);
        }
    }
}
