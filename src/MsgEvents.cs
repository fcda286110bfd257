/*
 * Static hub that passes incoming message packets to subscribers and tracks LAN users going online
 * or offline. Text input is split on semicolons into packets, and file-transfer packets first
 * update entries in the shared FileUDP.Queue before being raised through ReceiveMessageEvent.
 */
using System;
using System.Net;
using Galrarix.Net.Sockets;

namespace Galrarix.Net
{
    public class MsgEvents
    {
        public static event ReceiveMessageEventHandler ReceiveMessageEvent;

        public static event LanUserOnlineChangedEventHandler LanUserOnlineChangedEvent;

        public static void RaiseReceiveMessageEvent(MsgPacket msg)
        {
            if (ReceiveMessageEvent != null)
            {
                ReceiveMessageEvent(msg);
            }
        }

        public static void RaiseLanUserOnlineChangedEvent(int userId, IPEndPoint remoteEP, bool isOnline)
        {
            // When LanUserQueue.Add or Remove returns false, the method returns before raising, so
            // subscribers hear only of changes the queue accepted.
            if (isOnline)
            {
                if (!LanUserQueue.Add(userId, remoteEP)) return;
            }
            else
            {
                if (!LanUserQueue.Remove(userId)) return;
            }
            if (LanUserOnlineChangedEvent != null)
            {
                LanUserOnlineChangedEvent(userId, remoteEP, isOnline);
            }
        }

        public static void InvokeJsReceiveMessage(string content)
        {
            // Each semicolon-separated piece goes through MsgPacket.ToPacket, and any piece that
            // yields null is dropped by the null check in the packet overload.
            var packets = content.Split(';');
            foreach (var item in packets)
            {
                var packet = MsgPacket.ToPacket(item);
                InvokeJsReceiveMessage(packet);
            }
        }

        public static void InvokeJsReceiveMessage(MsgPacket packet)
        {
            if (packet == null) return;
            if (packet.Type == MsgType.SendFile)
            {
                // Registers a receiver under packet.ID, replacing any entry already stored under
                // that ID.
                FileUDP.Queue[packet.ID] = new FileRecvUDP(packet.ID, packet.SendID, packet.GetIPEndPoint())
                    {
                        IsLan = false,
                        TotalLength = packet.GetFileLength(),
                    };
            }
            else if (packet.Type == MsgType.BeginSendFile)
            {
                var fileUdp = FileUDP.Queue[packet.ID] as FileSendUDP;
                // Only a FileSendUDP entry proceeds: its target is set, receiving starts, then
                // BeginMakeAHole is called.
                if (fileUdp == null) return;
                fileUdp.TargetEP = packet.GetIPEndPoint();
                fileUdp.StartRecvDataService();
                fileUdp.BeginMakeAHole();
            }
            else if (packet.Type == MsgType.CancelFile)
            {
                var fileUdp = FileUDP.Queue[packet.ID] as FileUDP;
                // With a progress handler attached, cancellation is reported as progress -1, and
                // the method returns without calling Close or raising ReceiveMessageEvent.
                if (fileUdp != null && fileUdp.FileProgressEventProperty != null)
                {
                    fileUdp.RaiseFileProgressEvent(-1, null);
                    return;
                }
                if (fileUdp != null) fileUdp.Close();
            }
            RaiseReceiveMessageEvent(packet);
        }
    }
}
