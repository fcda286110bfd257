using System;
using System.IO;
using System.Net;

namespace Galrarix.Net
{
    /// <summary>
    /// 消息服务器客户端，经 HTTP 访问 MsgConfig.ServerIPEndPoint
    /// </summary>
    public static class CometUtility
    {
        /// <summary>
        /// 小文件上传地址，{0} 为文件的键
        /// </summary>
        public static string SmallPic_Upload_Server
        {
            get { return "http://" + MsgConfig.ServerIPEndPoint + "/upload/{0}"; }
        }

        /// <summary>
        /// 发送消息，返回服务器的应答；无法连接时返回 R_ERROR
        /// </summary>
        public static string InvokeSendMessage(MsgPacket packet, int timeout = 10000)
        {
            return Post("send", packet, timeout) ?? MsgSrv.R_ERROR;
        }

        /// <summary>
        /// 长轮询：取回发给 packet.SendID 的消息（以';'连接），没有消息或无法连接时返回空
        /// </summary>
        public static string InvokeWaitMessage(MsgPacket packet, int timeout)
        {
            return Post("wait?timeout=" + timeout, packet, timeout) ?? string.Empty;
        }

        public static void UploadSmallFile(string url, string filePath, Action completed)
        {
            using (var client = new WebClient())
            {
                client.UploadData(url, File.ReadAllBytes(filePath));
            }
            completed();
        }

        private static string Post(string path, MsgPacket packet, int timeout)
        {
            try
            {
                var request = WebRequest.Create("http://" + MsgConfig.ServerIPEndPoint + "/" + path);
                request.Method = "POST";
                request.Timeout = timeout;
                var datas = packet.ToBytes();
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(datas, 0, datas.Length);
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
