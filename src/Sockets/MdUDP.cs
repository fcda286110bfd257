/*
 * Runs a LAN messaging node over one UDP socket bound to the first free port from 7100 to 7110.
 * StartDataService starts two loops. The receive loop hands each datagram to DealWithReceiveData
 * asynchronously. The presence loop broadcasts to every port in that range every 10 seconds.
 * Incoming packets are routed by type to presence, file-transfer or chat handling. SendMessage and
 * the receive path share msgList: a sender marks an ID false and waits for a Back packet to flip
 * it true, while a receiver uses the same table to drop duplicates.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
namespace Galrarix.Net.Sockets
{
    class MdUDP
    {
        UdpClient udp;

        public Boolean IsClosed { get; private set; }
        int LocalPort { get; set; }


        public MdUDP()
        {
            // Tries each port in turn and keeps the first that binds; a bind failure moves on to
            // the next port. If all eleven fail, udp stays null.
            for (int i = 7100; i <= 7110; i++)
            {
                try
                {
                    udp = new UdpClient(this.LocalPort = i);
                }
                catch
                {
                    continue;
                }
                break;
            }


            // On Windows, a datagram sent to a closed port can make later Receive calls throw a
            // connection reset; this control code with a false flag turns that behaviour off.
            uint IOC_IN = 0x80000000;
            uint IOC_VENDOR = 0x18000000;
            uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                udp.Client.IOControl((int)SIO_UDP_CONNRESET, new byte[] { Convert.ToByte(false) }, null);
        }



        /// <summary>
        /// Setting IsClosed stops both service loops and turns every SendNoBack into a no-op;
        /// errors from closing the socket are ignored.
        /// </summary>
        public virtual void Close()
        {
            if (udp != null)
            {
                try
                {
                    udp.Close();
                }
                catch { }
            }
            this.IsClosed = true;
        }

        public virtual void StartDataService()
        {
            Thread thrReceive = new Thread(this.StartReceiveDataServiceThread);
            thrReceive.IsBackground = true;
            thrReceive.Start();

            Thread thrBroadcast = new Thread(this.StartBroadcastMessageServiceThread);
            thrBroadcast.IsBackground = true;
            thrBroadcast.Start();

        }


        private void StartReceiveDataServiceThread()
        {

            ReceiveDataHandler handler = new ReceiveDataHandler(this.DealWithReceiveData);

            IPEndPoint RemoteIPEndPoint = null;
            // Runs until Close sets IsClosed; Receive errors, including those after the socket is
            // closed, are swallowed with a 50 ms pause so the loop does not spin.
            while (!this.IsClosed)
            {
                try
                {
                    byte[] data = udp.Receive(ref RemoteIPEndPoint);

                    // BeginInvoke runs the handler asynchronously so a slow packet does not hold
                    // up the next Receive; handlers can therefore run concurrently.
                    handler.BeginInvoke(data, RemoteIPEndPoint, null, null);


                }
                catch
                {
                    Thread.Sleep(50);
                } 
            }
        }

        protected virtual void DealWithReceiveData(byte[] datas, IPEndPoint remoteEP)
        {

            // Data that does not parse comes back as null and is dropped silently.
            MsgPacket simplePacket = MsgPacket.ToPacket(datas);

            if (simplePacket == null)
                return;
             

            switch (simplePacket.Type)
            {
                case MsgType.BroadcaseEx:
                    this.DealWithBroadcast(simplePacket, remoteEP);
                    break;
                case MsgType.BroadcaseBack:
                    this.DealWithBroadcast(simplePacket, remoteEP, false);
                    break;
                case MsgType.BroadcaseOffline:
                    this.DealWithBroadcastOffline(simplePacket, remoteEP);
                    break;
                case MsgType.FileSend:
                    this.DealWithFileSendNotice(simplePacket, remoteEP);
                    break;
                case MsgType.FileCancel:
                    this.DealWithFileTransCancelled(simplePacket, remoteEP);
                    break;
                // A Back packet acknowledges one this node sent; flipping its entry to true lets
                // the waiting SendMessage loop return success, and acks for IDs nobody is waiting
                // on are ignored.
                case MsgType.Back:
                    if (this.msgList.ContainsKey(simplePacket.ID))
                    {
                        this.msgList[simplePacket.ID] = true;
                    }
                    break;
                default:
                    this.ReceiveMessage(simplePacket, remoteEP);
                    break;
            }

        }



        private void StartBroadcastMessageServiceThread()
        {
            MsgPacket packet = new MsgPacket();
            packet.Type = MsgType.BroadcaseEx;
            packet.SendID = MsgConfig.MyID;
            // Remembers this node's broadcast ID so DealWithBroadcast can recognise its own packet
            // looping back.
            LocalBroadcastID = packet.ID;
            byte[] datas = packet.ToBytes();

            while (!this.IsClosed)
            {

                // Covers every port a peer might have bound: 11 ports × 20 ms makes each sweep
                // about 220 ms, repeated every 10 seconds.
                for (int i = 7100; i <= 7110; i++)
                {
                    this.SendNoBack(datas, "255.255.255.255", i);
                    Thread.Sleep(20);

                }


                // Checks again so a Close during the sweep exits without the 10 second wait.
                if (this.IsClosed)
                    return;

                Thread.Sleep(10000);

            }

        }
        public void BroadcaseOfflineMessage()
        {
            MsgPacket packet = new MsgPacket();
            packet.Type = MsgType.BroadcaseOffline;
            packet.SendID = MsgConfig.MyID;
            byte[] datas = packet.ToBytes();
            for (int i = 7100; i <= 7110; i++)
            {
                this.SendNoBack(datas, "255.255.255.255", i);
                Thread.Sleep(20);

            }

        }

        public void BroadcastMessage(MsgPacket packet)
        {
            byte[] datas = packet.ToBytes();
            for (int i = 7100; i <= 7110; i++)
            {
                this.SendNoBack(datas, "255.255.255.255", i);
                Thread.Sleep(20);
            }

        }

        private long LocalBroadcastID = 0;


        /// <summary>
        /// When this node's own broadcast echoes back, it reveals the node's address as seen on the
        /// LAN, which is stored as LocalIPEndPoint. Other peers' announcements get a BroadcaseBack
        /// reply, and those replies arrive with NeedCallback false so they are not answered again.
        /// </summary>
        private void DealWithBroadcast(MsgPacket simplePacket, IPEndPoint remoteEP, Boolean NeedCallback = true)
        {
            if (NeedCallback && simplePacket.ID == this.LocalBroadcastID)
            {
                MsgConfig.LocalIPEndPoint = remoteEP;
                return;
            }
            if (NeedCallback)
            {
                this.SendCallback(simplePacket, remoteEP, MsgType.BroadcaseBack);
            }

            MsgEvents.RaiseLanUserOnlineChangedEvent(simplePacket.SendID, remoteEP, true);
        }

        private void DealWithBroadcastOffline(MsgPacket simplePacket, IPEndPoint remoteEP)
        {
            if (simplePacket.ID == this.LocalBroadcastID)
            {
                return;
            }
            MsgEvents.RaiseLanUserOnlineChangedEvent(simplePacket.SendID, remoteEP, false);
        }


        public void SendCallback(MsgPacket sourcePacket, IPEndPoint remoteEP, MsgType type = MsgType.Back)
        {
            // The reply reuses the source packet's ID, which is how the sender finds its entry in
            // msgList.
            MsgPacket packet = new MsgPacket(sourcePacket.ID);
            packet.Type = type;
            packet.SendID = MsgConfig.MyID;
            packet.ReceID = sourcePacket.SendID;
            packet.Page = sourcePacket.Page;
            this.SendNoBack(packet, remoteEP);
        }



        public void SendNoBack(MsgPacket packet, IPEndPoint endPoint)
        {
            this.SendNoBack(packet.ToBytes(), endPoint);
        }
        /// <summary>
        /// Sends are fire-and-forget: nothing goes out once closed, and send errors are swallowed.
        /// </summary>
        public void SendNoBack(byte[] datas, IPEndPoint endPoint)
        {
            try
            {
                if (!this.IsClosed)
                {
                    udp.Send(datas, datas.Length, endPoint);
                }
            }
            catch (Exception)
            {
            }
              
        }
        public void SendNoBack(byte[] datas, string ipAddress, int port)
        {
            try
            {
                if (!this.IsClosed)
                {
                    udp.Send(datas, datas.Length, ipAddress, port);
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Hashtable.Synchronized makes single calls thread-safe across concurrent handlers and
        /// senders, but a check followed by an insert still needs receive_msg_lock.
        /// </summary>
        Hashtable msgList = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Blocks the caller for up to five sends, checking 200 ms after each, so an unacknowledged
        /// message returns R_ERROR after roughly one second; the entry is removed either way.
        /// </summary>
        public string SendMessage(MsgPacket packet, IPEndPoint targetEp)
        {

            this.msgList[packet.ID] = false;

            byte[] datas = packet.ToBytes();
            for (int i = 1; i <= 5; i++)
            {
                this.SendNoBack(datas, targetEp);
                Thread.Sleep(200);
                if ((bool)this.msgList[packet.ID])
                {
                    this.msgList.Remove(packet.ID);
                    return MsgSrv.R_OK;
                }
            }

            this.msgList.Remove(packet.ID);
            return MsgSrv.R_ERROR;
        }
         
        readonly object receive_msg_lock = new object();

        /// <summary>
        /// The ack goes out before the duplicate check, so a retransmission whose first ack was
        /// lost is answered again yet raised only once; the lock makes the check and insert atomic.
        /// </summary>
        private void ReceiveMessage(MsgPacket packet, IPEndPoint remoteEp)
        {
            this.SendCallback(packet, remoteEp, MsgType.Back);
            lock (this.receive_msg_lock)
            {
                if (!this.msgList.ContainsKey(packet.ID))
                {
                    this.msgList[packet.ID] = true;
                    MsgEvents.RaiseReceiveMessageEvent(packet);
                }
            }
        }



        private void DealWithFileSendNotice(MsgPacket sourcePacket, IPEndPoint remoteEP)
        {
            this.SendCallback(sourcePacket, remoteEP, MsgType.Back);

            // Registers a receiver with the announced length in FileUDP.Queue under the notice's
            // ID before raising the notice, so later transfer steps can find it by that ID.
            var recvFile = new FileRecvUDP(sourcePacket.ID, sourcePacket.SendID, remoteEP);
            recvFile.IsLan = true;
            recvFile.TotalLength = sourcePacket.GetFileLength();
            FileUDP.Queue[sourcePacket.ID] = recvFile;


            MsgEvents.RaiseReceiveMessageEvent(sourcePacket);

        }

        private void DealWithFileTransCancelled(MsgPacket sourcePacket, IPEndPoint remoteEP)
        {
            this.SendCallback(sourcePacket, remoteEP, MsgType.Back);





            // The cast yields null when no transfer is queued for this ID, and then the cancel is
            // only acknowledged. With a progress handler attached, the cancel is reported through
            // it with -1; otherwise the transfer is closed and the cancel packet is raised as a
            // message.
            FileUDP file = FileUDP.Queue[sourcePacket.ID] as FileUDP;
            if (file != null)
            {
                if (file.FileProgressEventProperty != null)
                {
                    file.RaiseFileProgressEvent(-1, null);
                }
                else
                {
                    file.Close();
                    MsgEvents.RaiseReceiveMessageEvent(sourcePacket);
                }
            }


        }


    }

}
