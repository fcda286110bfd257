/*
 * Delegate signatures for the networking events: an incoming message packet, file-transfer
 * progress, a LAN peer going online or offline, and LAN file sharing.
 */
using Galrarix.Net.Sockets;


namespace Galrarix.Net
{
    public delegate void ReceiveMessageEventHandler(MsgPacket msg);

    public delegate void FileProgressEventHandler(long msgid, int bytePerSecond, long sendLength, long totalLength, string errorMessage);

    public delegate void LanUserOnlineChangedEventHandler(int userId, System.Net.IPEndPoint remoteEP, bool isOnline);

    public delegate void LanFileSharingEventHandler(MsgPacket msg, System.Net.IPEndPoint remoteEP);
}
