/*
 * Callback signatures for passing received bytes and the sender's endpoint onward.
 */
using System.Net;



namespace Galrarix.Net
{
    delegate void ReceiveDataHandler(byte[] datas, IPEndPoint remoteEP);

    /// <summary>
    /// Adds a MsgPacket alongside the raw bytes.
    /// </summary>
    delegate void DealWithReceiveDataHandler(MsgPacket simplePacket, byte[] datas, IPEndPoint remoteEP);

}
