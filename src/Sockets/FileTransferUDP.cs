/*
 * Implements peer-to-peer UDP file transfer in 1350-byte pages, where each data datagram carries
 * its 1-based page number in the last four bytes of its content. The sender streams every
 * unacknowledged page, and the receiver writes each page at its offset and answers with a Callback
 * naming that page. Both sides mark pages in PageArray, so duplicates are ignored. After each
 * pass, the sender waits for acknowledgements to stop and then resends the remaining gaps until
 * every page is marked. Each transfer owns its own socket, processes received datagrams on
 * thread-pool handlers, and stays listed in FileUDP.Queue by message ID until Close removes it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections;

namespace Galrarix.Net.Sockets
{
    /// <summary>
    /// 文件发送方和接收方都需要继承该接口
    /// </summary>
    class FileUDP
    {
        /// <summary>
        /// This is the payload size of one page. A 3000-byte file needs ceil(3000/1350) = 3 pages,
        /// and the last one holds 300 bytes.
        /// </summary>
        internal const int BLOCK_LENGTH = 1350;
        /// <summary>
        /// The receiver's file stream uses a 10 MiB write buffer.
        /// </summary>
        protected const int FILE_BUFFER_LENGTH = 10485760;
        /// <summary>
        /// This shared registry of active transfers is keyed by message ID; MsgSrv adds entries and
        /// Close removes them.
        /// </summary>
        internal readonly static Hashtable Queue = new Hashtable();

        private readonly UdpClient udp;

        public FileProgressEventHandler FileProgressEventProperty;
        /// <summary>
        /// Progress, completion and failure all go through here. The handler is invoked
        /// asynchronously with a TransLength snapshot and is then detached in three cases: after an
        /// error (recorded in LastError), after a rate of -1 or -2 (which also closes the
        /// transfer), or once the snapshot equals TotalLength. With no handler attached, none of
        /// these follow-ups run.
        /// </summary>
        public void RaiseFileProgressEvent(int bytePerSecond, string errorMessage)
        {
            var handler = FileProgressEventProperty;
            var transLength = TransLength;
            if (handler != null)
            {
                handler.BeginInvoke(MsgID, bytePerSecond, transLength, TotalLength, errorMessage, null, null);
                if (errorMessage != null)
                {
                    this.LastError = errorMessage;
                    FileProgressEventProperty = null;
                }
                else if (bytePerSecond == -1 || bytePerSecond == -2)
                {
                    Close();
                    FileProgressEventProperty = null;
                }
                else if (transLength == TotalLength)
                {
                    FileProgressEventProperty = null;
                }
            }
        }

        /// <summary>
        /// 最近一次错误消息
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// 消息唯一标识
        /// </summary>
        public long MsgID { get; set; }

        public bool IsClosed { get; private set; }

        /// <summary>
        /// 是否是局域网通信
        /// </summary>
        public bool IsLan { get; set; }

        /// <summary>
        /// 目标地址
        /// </summary>
        public IPEndPoint TargetEP { get; set; }

        /// <summary>
        /// 目标用户ID
        /// </summary>
        public int TargetUserID { get; set; }

        /// <summary>
        /// 本地文件路径
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// 是否已完成打洞，连接成功
        /// </summary>
        public bool IsMakeAHoleSuccess { get; set; }

        /// <summary>
        /// 文件分页标记，每页一个数据块
        /// </summary>
        public byte[] PageArray { get; set; }

        public bool IsCompleted { get; set; }
        /// <summary>
        /// 文件总大小
        /// </summary>
        public long TotalLength { get; set; }

        /// <summary>
        /// 当前已传大小
        /// </summary>
        public long TransLength { get; set; }

        public FileUDP()
        {
            udp = new UdpClient();
            // The short timeout limits each receive in SendWaitBack to 200 ms.
            udp.Client.ReceiveTimeout = 200;
            uint IOC_IN = 0x80000000;
            uint IOC_VENDOR = 0x18000000;
            uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12u;
            // On Windows this ioctl turns off reporting of ICMP port-unreachable as a connection
            // reset, which would otherwise make the next Receive fail after a send to a closed
            // port.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                udp.Client.IOControl((int)SIO_UDP_CONNRESET, new byte[] { Convert.ToByte(false) }, null);
        }

        public FileUDP(long msgId, int targetUserId, IPEndPoint targetEp) : this()
        {
            this.MsgID = msgId;
            this.TargetUserID = targetUserId;
            this.TargetEP = targetEp;
        }

        /// <summary>
        /// 停止接受数据
        /// </summary>
        public virtual void Close()
        {
            IsClosed = true;
            if (udp != null)
            {
                try
                {
                    udp.Close();
                }
                catch { }
            }
            // Because the entry is removed here, the cancel and completion paths need no separate
            // queue cleanup.
            Queue.Remove(MsgID);
        }

        /// <summary>
        /// 开启接受数据服务
        /// </summary>
        public virtual void StartRecvDataService()
        {
            // A timeout of zero means no timeout, so the receive loop blocks until data arrives or
            // the socket is closed.
            udp.Client.ReceiveTimeout = 0;
            var thread = new Thread(StartReceiveDataServiceThread);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// 接受数据进程
        /// </summary>
        private void StartReceiveDataServiceThread()
        {
            var handler = new ReceiveDataHandler(DealWithReceiveData);
            IPEndPoint ep = null;
            // Each datagram is handed to a thread-pool handler, so packets are processed
            // concurrently and may finish in any order. Errors, including those from a closed
            // socket, just pause 100 ms before the flag is checked again.
            while (!IsClosed)
            {
                try
                {
                    var datas = udp.Receive(ref ep);
                    handler.BeginInvoke(datas, ep, null, null);
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 处理已接收到的数据
        /// </summary>
        protected void DealWithReceiveData(Byte[] datas, IPEndPoint remoteEP)
        {
            // Datagrams that do not parse as packets are dropped.
            var packet = MsgPacket.ToSimplePacket(datas);
            if (packet != null) DealWithReceiveData(packet, datas, remoteEP);
        }

        /// <summary>
        /// 处理已接收到的数据
        /// </summary>
        protected virtual void DealWithReceiveData(MsgPacket packet, byte[] datas, IPEndPoint remoteEP)
        {

        }

        /// <summary>
        /// 测试对方是否在线，并得到响应
        /// </summary>
        public bool TestTargetOnline(long msgId, IPEndPoint remoteEP = null)
        {
            // With no endpoint, the probe goes to the server endpoint. A true result only means
            // that something answered with this message ID.
            var packet = new MsgPacket(msgId)
            {
                Type = MsgType.TestOnline,
                SendID = MsgConfig.MyID,
            };
            return SendWaitBack(packet, remoteEP);
        }

        /// <summary>
        /// 发送数据，等待对方响应
        /// </summary>
        public bool SendWaitBack(MsgPacket packet, IPEndPoint remoteEP = null)
        {
            if (remoteEP == null)
            {
                return SendWaitBack(packet.ID, packet.ToBytes(), MsgConfig.ServerIPEndPoint);
            }
            else
            {
                return SendWaitBack(packet.ID, packet.ToBytes(), remoteEP);
            }
        }

        private bool SendWaitBack(long sourceMsgID, Byte[] datas, IPEndPoint endPoint)
        {
            IPEndPoint ep = null;
            // The call makes up to five send-and-receive attempts, each waiting for a single
            // datagram, so with the 200 ms timeout it gives up after roughly a second. A reply
            // with another ID, or a timeout, simply uses up an attempt.
            for (int i = 1; i <= 5; i++)
            {
                try
                {
                    udp.Send(datas, datas.Length, endPoint);
                    var recvDatas = udp.Receive(ref ep);
                    var received = MsgPacket.ToSimplePacket(recvDatas);
                    if (received != null && received.ID == sourceMsgID)
                    {
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// 发送数据，无需等待对方响应
        /// </summary>
        public void SendNoBack(MsgPacket packet, IPEndPoint endPoint)
        {
            SendNoBack(packet.ToBytes(), endPoint);
        }

        /// <summary>
        /// 发送数据，无需等待对方响应
        /// </summary>
        public void SendNoBack(Byte[] datas, IPEndPoint endPoint)
        {
            try
            {
                udp.Send(datas, datas.Length, endPoint);
            }
            catch { }
        }

        public void SendCallback(MsgPacket sourcePacket, IPEndPoint remoteEP, MsgType type= MsgType.Null )
        {
            // The reply reuses the source ID and is addressed to the source's sender, which is how
            // the other side's SendWaitBack recognises it.
            var packet = new MsgPacket(sourcePacket.ID)
            {
                Type = type,
                SendID = MsgConfig.MyID,
                ReceID = sourcePacket.SendID,
            };
            SendNoBack(packet.ToBytes(), remoteEP);
        }

        /// <summary>
        /// 开始打洞
        /// </summary>
        public void BeginMakeAHole()
        {
            IsMakeAHoleSuccess = false;
            var thread = new Thread(MakeAHoleThread);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// 打洞进程，直到连接成功或关闭
        /// </summary>
        private void MakeAHoleThread()
        {
            var packet = new MsgPacket(MsgID)
            {
                Channel = ChannelType.普通,
                Type = MsgType.MakeAHole,
                SendID = MsgConfig.MyID,
                ReceID = TargetUserID,
            };
            var datas = packet.ToBytes();
            // MakeAHole is resent every 200 ms until a MakeAHoleCallBack sets the success flag or
            // the transfer closes.
            while (!IsClosed && !IsMakeAHoleSuccess)
            {
                SendNoBack(datas, TargetEP);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// 响应对方的打洞请求
        /// </summary>
        protected void MakeAHoleCallback(IPEndPoint remoteEP)
        {
            var packet = new MsgPacket(MsgID)
            {
                Channel = ChannelType.普通,
                Type = MsgType.MakeAHoleCallBack,
                SendID = MsgConfig.MyID,
                ReceID = TargetUserID,
            };
            // The address the request actually came from replaces TargetEP, so later sends go to
            // where the peer was seen.
            TargetEP = remoteEP;
            SendNoBack(packet, TargetEP);
        }

        /// <summary>
        /// 开始报告传输进度
        /// </summary>
        protected void BeginFileTransProgress()
        {
            var thread = new Thread(BeginFileTransProgressThread);
            thread.IsBackground = true;
            thread.Start();
        }

        private void BeginFileTransProgressThread()
        {
            var startTime = DateTime.Now;
            while (!IsCompleted && !IsClosed)
            {
                Thread.Sleep(1000);
                var elapsed = DateTime.Now - startTime;
                // This is the average rate since the start, not the rate over the last second:
                // 2,700,000 bytes after 3 s reports 900,000. No report is made once an error has
                // been recorded.
                int bytePerSecond = (int)(TransLength / elapsed.TotalSeconds);
                if (LastError == null)
                {
                    RaiseFileProgressEvent(bytePerSecond, null);
                }
            }
        }
    }

    /// <summary>
    /// 文件接收方
    /// </summary>
    class FileRecvUDP : FileUDP
    {
        /// <summary>
        /// writefile_lock serialises page writes and byte counts, and createfile_lock guards the
        /// one-time file creation.
        /// </summary>
        private readonly Object writefile_lock = new Object();
        private readonly Object createfile_lock = new Object();

        private FileStream fileStream = null;

        public FileRecvUDP(long msgId, int targetUserId, IPEndPoint targetEp) : base(msgId, targetUserId, targetEp)
        {

        }

        /// <summary>
        /// On the receiving side, only hole-punching and data packets are handled; anything else is
        /// ignored.
        /// </summary>
        protected override void DealWithReceiveData(MsgPacket packet, byte[] datas, IPEndPoint remoteEP)
        {
            switch (packet.Type)
            {
                case MsgType.MakeAHole:
                    this.MakeAHoleCallback(remoteEP);
                    break;
                case MsgType.MakeAHoleCallBack:
                    this.MakeAHoleSuccess();
                    break;
                case MsgType.SendFileData:
                    this.DealWithReceiveDataAsync(packet, datas, remoteEP);
                    break;
            }
        }

        private void MakeAHoleSuccess()
        {
            IsMakeAHoleSuccess = true;
        }

        public override void Close()
        {
            base.Close();
            try
            {
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Flush();
                    }
                    finally
                    {
                        fileStream.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 异步处理已经接收的消息内容
        /// </summary>
        private void DealWithReceiveDataAsync(MsgPacket simplePacket, byte[] datas, IPEndPoint remoteEP)
        {
            // Packets for other transfers are ignored. Every data packet is acknowledged before it
            // is written, even a duplicate, so the sender can mark that page as done.
            if (simplePacket.ID != MsgID) return;
            //回馈数据接收完成
            var response = new MsgPacket(simplePacket.ID)
            {
                Type = MsgType.Callback,
                SendID = MsgConfig.MyID,
                ReceID = simplePacket.SendID,
                Page = simplePacket.Page,
            };
            SendNoBack(response.ToBytes(), remoteEP);

            try
            {
                // This is a double check: the flag avoids the lock after the first packet, and the
                // null check inside the lock stops concurrent handlers from creating the file
                // twice. The file is preallocated to TotalLength so pages can be written at any
                // offset.
                if (IsFileNeedCreated)
                {
                    lock (createfile_lock)
                    {
                        if (fileStream == null)
                        {
                            this.BeginFileTransProgress();
                            fileStream = new FileStream(FilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, FILE_BUFFER_LENGTH);
                            fileStream.SetLength(TotalLength);
                            PageArray = new byte[Convert.ToInt32(Math.Ceiling(TotalLength / (double)BLOCK_LENGTH))];
                        }
                    }
                    IsFileNeedCreated = false;
                }
            }
            catch (Exception)
            {
                // If the file cannot be created, the transfer is aborted with an error report.
                this.Close();
                RaiseFileProgressEvent(0, "创建文件失败！");
                return;
            }
            try
            {
                this.WriteFileBuffer(simplePacket, datas, remoteEP);
            }
            catch (Exception)
            {
                this.Close();
                RaiseFileProgressEvent(0, "IO错误，接收被中断！");
            }
        }

        private bool IsFileNeedCreated = true;

        private void WriteFileBuffer(MsgPacket simplePacket, Byte[] datas, IPEndPoint remoteEP)
        {
            // Page numbers are 1-based, and out-of-range pages are ignored.
            long index = simplePacket.Page - 1;
            if (index < 0 || index >= PageArray.Length) return;
            lock (writefile_lock)
            {
                // The mark is set under the lock, so a resent page is written and counted only
                // once.
                if (this.IsClosed || PageArray[index] == 1) return;
                PageArray[index] = 1;

                // The payload length is the datagram length minus 20 bytes and minus the 4-byte
                // page number the sender appends; a full page gives 1350.
                int length = datas.Length - 20 - 4;
                TransLength += length;
                // For example, page 3 gives index 2 and a write position of 2700.
                fileStream.Position = index * BLOCK_LENGTH;
                fileStream.Write(datas, MsgPacket.HeadLength, length);
                if (TransLength >= TotalLength)
                {
                    fileStream.Flush();
                    TransLength = TotalLength;
                    IsCompleted = true;
                    var packet = new MsgPacket(MsgID)
                    {
                        Channel = ChannelType.普通,
                        Type = MsgType.FinishSendFile,
                        SendID = MsgConfig.MyID,
                        ReceID = this.TargetUserID,
                    };
                    // LAN peers receive the finish notice three times, 100 ms apart, because it is
                    // never acknowledged; otherwise the notice goes through the server.
                    if (this.IsLan)
                    {
                        for (int i = 1; i <= 3; i++)
                        {
                            this.SendNoBack(packet.ToBytes(), remoteEP);
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        CometUtility.InvokeWaitMessage(packet, 5);
                    }
                    // Closing first removes the transfer; the final report then sees TransLength
                    // equal to TotalLength and detaches the handler.
                    Close();
                    RaiseFileProgressEvent(0, null);
                }
            }
        }
    }

    /// <summary>
    /// 文件发送方
    /// </summary>
    class FileSendUDP : FileUDP
    {
        public FileSendUDP(long msgId, int targetUserId, IPEndPoint targetEp) : base(msgId, targetUserId, targetEp)
        {

        }

        /// <summary>
        /// CancelFile is accepted here but triggers nothing.
        /// </summary>
        protected override void DealWithReceiveData(MsgPacket packet, byte[] datas, IPEndPoint remoteEP)
        {
            switch (packet.Type)
            {
                case MsgType.BeginSendFile:
                    this.BeginSendFile(packet, remoteEP);
                    break;
                case MsgType.MakeAHole:
                    this.MakeAHoleCallback(remoteEP);
                    break;
                case MsgType.MakeAHoleCallBack:
                    this.MakeAHoleSuccess(packet,remoteEP);
                    break;
                case MsgType.FinishSendFile:
                    this.FileSendCompleted();
                    break;
                case MsgType.Callback:
                    this.DealWithCallbackData(packet);
                    break;
                case MsgType.CancelFile:
                    break;
            }
        }

        private void MakeAHoleSuccess(MsgPacket packet, IPEndPoint remoteEP)
        {
            // Only the first hole-punch answer starts sending; later answers are ignored.
            if (!IsMakeAHoleSuccess)
            {
                IsMakeAHoleSuccess = true;
                this.BeginSendFile(packet, remoteEP);
            }
        }

        /// <summary>
        /// These bound the next sending pass over PageArray, with MaxIndex exclusive in the main
        /// loop.
        /// </summary>
        private int MinIndex;
        private int MaxIndex;
        private bool IsStartSending = false;
        private readonly Object beginsend_lock = new Object();

        private FileStream fileStream = null;

        /// <summary>
        /// This can be reached both from a BeginSendFile request and from a hole-punch answer, on
        /// concurrent handler threads; the lock and IsStartSending make the setup run once. The
        /// callback is sent first, because that is what the receiver's SendWaitBack waits for.
        /// </summary>
        private void BeginSendFile(MsgPacket packet, IPEndPoint remoteEP)
        {
            //回馈数据接收完成
            SendCallback(packet, remoteEP);
            TargetEP = remoteEP;
            lock (beginsend_lock)
            {
                if (!IsStartSending)
                {
                    IsStartSending = true;
                    PageArray = new byte[Convert.ToInt32(Math.Ceiling(TotalLength / (double)BLOCK_LENGTH))];
                    MinIndex = 0;
                    MaxIndex = PageArray.Length - 1;
                    fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                    this.RunSendFileContent();
                    this.BeginFileTransProgress();
                }
            }
        }

        private void RunSendFileContent()
        {
            var thread = new Thread(RunSendFileContentThread);
            thread.IsBackground = true;
            thread.Start();
        }

        private void RunSendFileContentThread()
        {
            if (IsClosed || IsCompleted) return;
            var packet = new MsgPacket(MsgID)
            {
                Channel = ChannelType.普通,
                Type = MsgType.SendFileData,
                SendID = MsgConfig.MyID,
                ReceID = TargetUserID,
            };
            // With a single page the full-size buffer is not needed: the loop sends nothing, and
            // the last-page block below sizes the content itself.
            if (PageArray.Length > 1)
            {
                packet.Content = new byte[BLOCK_LENGTH + 4];
            }
            try
            {
                // All pages except the last are sent full-size. Acknowledged pages are skipped by
                // moving the stream forward, so later reads stay aligned with their index. The
                // page number i + 1 follows the data in the last four bytes.
                for (int i = MinIndex; i < MaxIndex; i++)
                {
                    if (this.IsClosed || IsCompleted)
                    {
                        //文件传输被中断
                        break;
                    }
                    if (PageArray[i] == 1)
                    {
                        this.fileStream.Position += BLOCK_LENGTH;
                        continue;
                    }
                    fileStream.Read(packet.Content, 0, BLOCK_LENGTH);
                    Array.Copy(BitConverter.GetBytes(i + 1), 0, packet.Content, BLOCK_LENGTH, 4);
                    SendNoBack(packet.ToBytes(), TargetEP);
                }
                // The last page is sent at its exact size: for a 3000-byte file, index 2 and count
                // 300 give a 304-byte content.
                if (PageArray[PageArray.Length - 1] != 1)
                {
                    var index = PageArray.Length - 1;
                    var count = (int)(TotalLength - (long)index * BLOCK_LENGTH);
                    if (count > 0)
                    {
                        packet.Content = new byte[count + 4];
                        fileStream.Read(packet.Content, 0, count);
                        Array.Copy(BitConverter.GetBytes(index + 1), 0, packet.Content, count, 4);
                        SendNoBack(packet.ToBytes(), TargetEP);
                    }
                }
            }
            catch (Exception)
            {
                // An IO failure aborts the transfer with an error report.
                this.Close();
                RaiseFileProgressEvent(0, "IO错误，发送被中断！");
                return;
            }
            // This waits until TransLength stays the same across a 500 ms pause, meaning
            // acknowledgements have stopped. Because n starts at 0, the wait ends at once if none
            // has arrived yet.
            long n = 0;
            while (n != TransLength)
            {
                n = TransLength;
                Thread.Sleep(500);
            }
            if (!IsCompleted && !IsClosed)
            {
                // The next pass covers the first through the last unacknowledged page, and no
                // remaining zero means everything was acknowledged. For example, marks [1,0,1,0,1]
                // give MinIndex 1 and MaxIndex 3; MaxIndex is raised to 4 so the exclusive loop
                // still sends page index 3.
                MinIndex = Array.IndexOf(PageArray, (Byte)0, MinIndex);
                MaxIndex = Array.LastIndexOf(PageArray, (Byte)0, MaxIndex);
                if (MinIndex == -1 || MaxIndex == -1)
                {
                    FileSendCompleted();
                }
                else
                {
                    // When the last page is still missing, MaxIndex stays at it, so the loop stops
                    // before it and the last-page block sends it at its exact size.
                    if (MaxIndex != PageArray.Length - 1)
                    {
                        MaxIndex++;
                    }
                    // The stream is re-aligned with the first page of the new pass, and a fresh
                    // thread then runs that pass.
                    fileStream.Position = MinIndex * (long)BLOCK_LENGTH;
                    this.RunSendFileContent();
                }
            }
        }

        private void FileSendCompleted()
        {
            this.Close();
            // TransLength is clamped so the final report matches TotalLength and detaches the
            // handler.
            TransLength = TotalLength;
            IsCompleted = true;
            RaiseFileProgressEvent(0, null);
        }

        public override void Close()
        {
            base.Close();
            try
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private readonly Object sendcount_lock = new Object();
        /// <summary>
        /// Each newly acknowledged page adds a full 1350 bytes, even the short last one, so the
        /// count can overshoot: a 3000-byte file reaches 4050 after three acknowledgements. The
        /// &gt;= test here and the clamp in FileSendCompleted absorb the overshoot.
        /// </summary>
        private void DealWithCallbackData(MsgPacket simplePacket)
        {
            if (simplePacket.ID != MsgID) return;
            int index = simplePacket.Page - 1;
            if (index < 0 || index >= PageArray.Length) return;
            lock (sendcount_lock)
            {
                // Repeated acknowledgements for the same page are counted only once.
                if (PageArray[index] == 1) return;
                PageArray[index] = 1;
                TransLength += BLOCK_LENGTH;
                if (TransLength >= TotalLength)
                {
                    FileSendCompleted();
                }
            }
        }
    }
}
