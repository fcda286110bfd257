/*
 * Runs the messaging client: a local UDP message server for LAN peers and, for positive user IDs,
 * a long-polling loop against the remote server through CometUtility. Each send picks its route
 * per recipient: if LanUserQueue holds an endpoint for the receiver, the packet goes directly over
 * UDP, otherwise through the server. File transfers create FileSendUDP or FileRecvUDP objects
 * registered in FileUDP.Queue by message ID, and later calls here use that table to accept, cancel
 * or count transfers. StartMessageService must run first, because the close and send paths use the
 * msgServer it creates.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galrarix.Net.Sockets;

namespace Galrarix.Net
{
    public static class MsgSrv
    {
        public delegate void NetMessageCompletedHandler(string text);


        /// <summary>
        /// These response strings are compared against what CometUtility returns; any other text
        /// counts as failure for callers that test R_OK.
        /// </summary>
        public const string R_OK = "[1]";
        public const string R_ERROR = "[0]";
        public const string R_NeedLogin = "[-1]";

        private static MdUDP msgServer = null;
        /// <summary>
        /// The network loop shares this flag: it is true until that loop starts, and setting it
        /// back to true stops the loop.
        /// </summary>
        private static bool NetworkServiceIsClosed = true;

        /// <summary>
        /// 开启消息服务，包括本地局域网及网络
        /// </summary>
        public static void StartMessageService()
        {
            // A zero ID is replaced by a negative value derived from the current time. Since only
            // positive IDs start the network loop, a generated ID keeps the client on the LAN
            // only.
            if (MsgConfig.MyID == 0)
                MsgConfig.MyID = -Math.Abs(DateTime.Now.GetHashCode());

            msgServer = new MdUDP();
            msgServer.StartDataService();
            if (MsgConfig.MyID > 0)
            {
                var thread = new Thread(StartNetworkMessageServiceInternal);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        public static void StartNetworkMessageServiceInternal()
        {
            var completed = new NetMessageCompletedHandler(MsgEvents.InvokeJsReceiveMessage);
            var packet = new MsgPacket();
            packet.Channel = ChannelType.普通;
            packet.Type = MsgType.连接成功;
            packet.SendID = MsgConfig.MyID;
            packet.Content = Encoding.UTF8.GetBytes("1");
            NetworkServiceIsClosed = false;
            // Each long-poll wait may last five minutes (300,000 ms).
            int timeout = 1000 * 60 * 5;
            while (!NetworkServiceIsClosed)
            {
                // Every pass resends the same packet, and the flag is only rechecked after this
                // call returns, so closing takes effect once the current wait ends.
                var response = CometUtility.InvokeWaitMessage(packet, timeout);
                // A need-login answer ends the loop for good and announces the disconnect on a
                // separate task.
                if (response == R_NeedLogin)
                {
                    Task.Factory.StartNew(() => { MsgEvents.RaiseReceiveMessageEvent(new MsgPacket(MsgType.连接断开)); });
                    return;
                }
                // Text is handed to the receive handler asynchronously, so polling resumes after a
                // short pause. An empty answer waits five seconds before the next poll.
                if (!string.IsNullOrEmpty(response))
                {
                    completed.BeginInvoke(response, null, null);
                    Thread.Sleep(500);
                }
                else
                {
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// 结束消息服务
        /// </summary>
        public static void CloseMessageService(Action success = null)
        {
            try
            {
                // Any exception is swallowed, and one thrown by the LAN shutdown skips the network
                // shutdown.
                CloseLanMessageServer(success);
                CloseNetworkMessageService(success);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 关闭本地局域网消息服务
        /// </summary>
        public static void CloseLanMessageServer(Action success = null)
        {
            // The keys are copied first because CancelFileTrans closes each transfer, and Close
            // removes it from the queue, which would break enumeration of the live table.
            var fileKeys = new long[FileUDP.Queue.Count];
            FileUDP.Queue.Keys.CopyTo(fileKeys, 0);
            foreach (var key in fileKeys)
            {
                CancelFileTrans(key, true);
            }
            // Peers are told about the shutdown before the socket is closed.
            msgServer.BroadcaseOfflineMessage();
            msgServer.Close();
        }

        /// <summary>
        /// 关闭网络消息服务
        /// </summary>
        public static void CloseNetworkMessageService(Action success = null)
        {
            // The flag is set before the notice, so the polling loop exits once its current wait
            // returns.
            NetworkServiceIsClosed = true;
            if (MsgConfig.MyID > 0)
            {
                var packet = new MsgPacket();
                packet.Channel = ChannelType.普通;
                packet.Type = MsgType.断开连接;
                packet.SendID = MsgConfig.MyID;
                packet.Content = Encoding.UTF8.GetBytes("1");
                var result = CometUtility.InvokeSendMessage(packet, 5000);
                // The callback runs asynchronously, and only when the server answered R_OK within
                // five seconds.
                if (success != null && result == R_OK)
                {
                    success.BeginInvoke(null, null);
                }
            }
        }

        public static bool IsFileTransmission
        {
            get
            {
                return FileUDP.Queue.Count > 0;
            }
        }

        public static void SendToServer(MsgType msgType, string extra, Action success = null)
        {
            // Unlike the other senders, this packet is built with an explicit ID of zero.
            var packet = new MsgPacket(0L);
            packet.Channel = ChannelType.普通;
            packet.Type = msgType;
            packet.SendID = MsgConfig.MyID;
            if (!string.IsNullOrEmpty(extra))
            {
                packet.Content = Encoding.UTF8.GetBytes(extra);
            }
            var result = CometUtility.InvokeSendMessage(packet);
            // Any answer other than R_OK throws, so callers must handle the exception; on success
            // the callback runs asynchronously.
            if (result == R_OK)
            {
                if (success != null)
                {
                    success.BeginInvoke(null, null);
                }
            }
            else
            {
                throw new Exception("连接迈迪服务器失败！");
            }
        }

        /// <summary>
        /// The packet is built synchronously and its ID is returned at once, while the send itself
        /// happens on a task. The caller therefore learns the result only through completed, which
        /// receives the response text, or R_ERROR when the send throws.
        /// </summary>
        public static long SendMessage(MsgType type, int receId, string extra = null, NetMessageCompletedHandler completed = null)
        {
            var packet = new MsgPacket();
            packet.Channel = ChannelType.普通;
            packet.Type = type;
            packet.SendID = MsgConfig.MyID;
            packet.ReceID = receId;
            if (!string.IsNullOrEmpty(extra))
            {
                packet.Content = Encoding.UTF8.GetBytes(extra);
            }
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // A known LAN endpoint takes priority; otherwise the packet goes through the
                    // server with a five-second limit.
                    var ep = LanUserQueue.Get(receId);
                    string response;
                    if (ep == null)
                    {
                        response = CometUtility.InvokeSendMessage(packet, 5000);
                    }
                    else
                    {
                        response = msgServer.SendMessage(packet, ep);
                    }
                    if (completed != null)
                    {
                        completed.BeginInvoke(response, null, null);
                    }
                }
                catch (Exception)
                {
                    if (completed != null)
                    {
                        completed.BeginInvoke(R_ERROR, null, null);
                    }
                }
            });
            return packet.ID;
        }

        public static long SendText(string content, int receId, NetMessageCompletedHandler completed = null)
        {
            return SendMessage(MsgType.发送文本, receId, content, completed);
        }

        /// <summary>
        /// 发送广播消息
        /// </summary>
        public static void SendBroadcast(MsgType msgType, string content = null)
        {
            // The packet goes only over the local UDP broadcast; no channel is set and no response
            // is awaited.
            var packet = new MsgPacket();
            packet.Type = msgType;
            packet.SendID = MsgConfig.MyID;
            if (!string.IsNullOrEmpty(content))
            {
                packet.Content = Encoding.UTF8.GetBytes(content);
            }
            msgServer.BroadcastMessage(packet);
        }

        /// <summary>
        /// 公共空间，发送小文件
        /// </summary>
        public static void SendSmallFileCompleteNotice(string filePath, string fileAliasKey, int receId, FileProgressEventHandler progressEvent = null)
        {
            // Validation runs before routing, so both paths require an existing local file.
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException();
            if (!File.Exists(filePath))
                throw new FileNotFoundException();

            var ep = LanUserQueue.Get(receId);
            // With no LAN endpoint, the file is uploaded to the server address formatted with the
            // alias key. The receiver is notified only after the upload callback runs, with the
            // alias key as content, and errors in that notice are ignored.
            if (ep == null)
            {
                var uploadServer = string.Format(CometUtility.SmallPic_Upload_Server, fileAliasKey);
                CometUtility.UploadSmallFile(uploadServer, filePath, () =>
                {
                    try
                    {
                        var packet = new MsgPacket();
                        packet.Channel = ChannelType.普通;
                        packet.Type = MsgType.公文传输完成;
                        packet.SendID = MsgConfig.MyID;
                        packet.ReceID = receId;
                        packet.Content = Encoding.UTF8.GetBytes(fileAliasKey);
                        CometUtility.InvokeSendMessage(packet, 30000);
                    }
                    catch (Exception)
                    {

                    }
                });
            }
            else
            {
                // A LAN peer instead gets a full UDP transfer, using the alias plus the .mdtemp
                // suffix as the file name.
                SendFileSendNotice(filePath, receId, progressEvent, fileAliasKey + ".mdtemp");
            }
        }

        /// <summary>
        /// 发送文件通知
        /// </summary>
        public static long SendFileSendNotice(string filePath, int receId, FileProgressEventHandler progressEvent = null, string fileAlias = null, long msgId = 0)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException();
            if (!File.Exists(filePath))
                throw new FileNotFoundException();

            var fileInfo = new FileInfo(filePath);
            // When an alias is given, it replaces the real file name in the notice.
            var fileName = Encoding.UTF8.GetBytes(fileAlias ?? Path.GetFileName(filePath));

            var packet = new MsgPacket(msgId);
            packet.Channel = ChannelType.普通;
            packet.Type = MsgType.SendFile;
            packet.SendID = MsgConfig.MyID;
            packet.ReceID = receId;
            // Content layout: bytes 0–15 stay zero, bytes 16–23 hold the length from BitConverter
            // in machine byte order, and the UTF-8 name starts at byte 24. A 5-byte name gives a
            // 29-byte content.
            packet.Content = new byte[8 + 16 + fileName.Length];
            Array.Copy(BitConverter.GetBytes(fileInfo.Length), 0, packet.Content, 16, 8);
            Array.Copy(fileName, 0, packet.Content, 24, fileName.Length);

            var ep = LanUserQueue.Get(receId);
            var fileUdp = new FileSendUDP(packet.ID, receId, ep)
            {
                FilePath = filePath,
                TotalLength = fileInfo.Length,
            };
            if (ep != null)
            {
                // SendWaitBack relies on the socket's short receive timeout, so it must run before
                // StartRecvDataService switches the socket to blocking receives. Success means the
                // peer echoed this packet's ID.
                if (fileUdp.SendWaitBack(packet, ep))
                {
                    FileUDP.Queue[packet.ID] = fileUdp;
                    fileUdp.IsLan = true;
                    fileUdp.StartRecvDataService();
                    fileUdp.FileProgressEventProperty = progressEvent;
                    return packet.ID;
                }
                else if (MsgConfig.MyID <= 0 || receId <= 0)
                {
                    // This branch is reached when the LAN attempt failed. A zero or negative ID on
                    // either side ends the transfer here; otherwise control falls through to the
                    // server route.
                    fileUdp.Close();
                    throw new Exception("对方已下线，或无法连接，文件发送失败！");
                }
            }
            // The server route first needs an echoed TestOnline from the server endpoint, then
            // sends the notice itself through CometUtility. The transfer is registered in the
            // queue before that notice goes out.
            if (fileUdp.TestTargetOnline(packet.ID))
            {
                FileUDP.Queue[packet.ID] = fileUdp;
                fileUdp.IsLan = false;
                var response = CometUtility.InvokeSendMessage(packet, 10000);
                if (response == R_OK)
                {
                    fileUdp.FileProgressEventProperty = progressEvent;
                    return packet.ID;
                }
            }
            // Every failure path closes the UDP object, which also removes any queue entry.
            fileUdp.Close();
            throw new Exception("无法连接到迈迪服务器，文件发送失败！");
        }

        /// <summary>
        /// 接收文件
        /// </summary>
        public static void SendFileStartReceNotice(long msgid, string filePath, FileProgressEventHandler progressEvent = null)
        {
            // The receiver object must already be registered under this message ID; a missing
            // entry, or a sender-side one, throws.
            var recvUdp = FileUDP.Queue[msgid] as FileRecvUDP;
            if (recvUdp == null) throw new Exception("文件接收失败！");
            recvUdp.FilePath = filePath;

            var packet = new MsgPacket(msgid);
            packet.Channel = ChannelType.普通;
            packet.Type = MsgType.BeginSendFile;
            packet.SendID = MsgConfig.MyID;
            packet.ReceID = recvUdp.TargetUserID;

            if (recvUdp.IsLan)
            {
                // The sender's BeginSendFile answers with a callback carrying the same ID. That
                // answer is what lets this wait succeed, and it also starts the sender's data
                // stream.
                if (recvUdp.SendWaitBack(packet, recvUdp.TargetEP))
                {
                    recvUdp.FileProgressEventProperty = progressEvent;
                    recvUdp.StartRecvDataService();
                }
                else
                {
                    recvUdp.Close();
                    throw new Exception("对方已下线，或无法连接，文件接收失败！");
                }
            }
            else
            {
                if (recvUdp.TestTargetOnline(packet.ID))
                {
                    // The server route sends twelve zero bytes as content, then starts receiving
                    // and hole punching toward TargetEP.
                    packet.Content = new byte[12];
                    var response = CometUtility.InvokeSendMessage(packet, 10000);
                    if (response == R_OK)
                    {
                        recvUdp.StartRecvDataService();
                        recvUdp.BeginMakeAHole();
                        recvUdp.FileProgressEventProperty = progressEvent;
                        return;
                    }
                }
                recvUdp.Close();
                throw new Exception("无法连接到迈迪服务器，文件发送失败！");
            }
        }

        public static void CancelFileTrans(long msgid, bool IsInitiator)
        {
            // Unknown IDs are ignored, so a second cancel for the same ID returns here because
            // Close already removed the entry.
            var fileUdp = FileUDP.Queue[msgid] as FileUDP;
            if (fileUdp == null) return;
            // This cancel path reports a rate of -2, and RaiseFileProgressEvent then also closes
            // the transfer and detaches the handler.
            fileUdp.RaiseFileProgressEvent(-2, null);
            fileUdp.Close();

            // The peer is notified on a task so the caller does not wait on the network, and send
            // errors are ignored. The LAN endpoint is used when known, otherwise the server.
            Task.Factory.StartNew(() =>
            {

                try
                {
                    var p = new MsgPacket(msgid);
                    p.Type = MsgType.CancelFile;
                    p.SendID = MsgConfig.MyID;
                    p.ReceID = fileUdp.TargetUserID;
                    var ep = LanUserQueue.Get(fileUdp.TargetUserID);
                    if (ep != null)
                    {
                        msgServer.SendMessage(p, ep);
                    }
                    else
                    {
                        CometUtility.InvokeSendMessage(p, 10000);
                    }
                }
                catch (Exception)
                {

                }
            });
        }
    }
}
