/*
 * Kinds of message and channel, each stored in one byte. FileSend and FileCancel are second names
 * for the values of SendFile and CancelFile, so either name compares equal.
 */
namespace Galrarix.Net
{
    public enum MsgType : byte
    {
        Null,
        Back,
        Callback,
        BroadcaseEx,
        BroadcaseBack,
        BroadcaseOffline,
        TestOnline,
        MakeAHole,
        MakeAHoleCallBack,
        SendFile,
        FileSend = SendFile,
        BeginSendFile,
        SendFileData,
        FinishSendFile,
        CancelFile,
        FileCancel = CancelFile,
        连接成功,
        连接断开,
        断开连接,
        发送文本,
        公文传输完成,
    }

    public enum ChannelType : byte
    {
        普通,
    }
}
