/*
 * Talks to the message server at MsgConfig.ServerIPEndPoint using HTTP/1.0 requests written by
 * hand on a TcpClient, so each call blocks its caller until the whole answer has been read. Send
 * and long-poll post the packet's bytes to /send and /wait, and upload posts a file's raw bytes.
 * Post gives null for no connection, a non-200 status or any exception. The callers turn that null
 * into R_ERROR, an empty string or a thrown WebException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Galrarix.Net
{
    /// <summary>
    /// 消息服务器客户端，经 HTTP 访问 MsgConfig.ServerIPEndPoint。
    /// 请求在调用线程上同步完成，不占用线程池：文件接收在线程池线程上、持锁时调用它。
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
            return Post(ServerUri("send"), packet.ToBytes(), timeout) ?? MsgSrv.R_ERROR;
        }

        /// <summary>
        /// 长轮询：取回发给 packet.SendID 的消息（以';'连接），没有消息或无法连接时返回空
        /// </summary>
        public static string InvokeWaitMessage(MsgPacket packet, int timeout)
        {
            return Post(ServerUri("wait?timeout=" + timeout), packet.ToBytes(), timeout) ?? string.Empty;
        }

        public static void UploadSmallFile(string url, string filePath, Action completed)
        {
            // The upload counts only if the body is exactly R_OK, and completed runs only after
            // that.
            if (Post(new Uri(url), File.ReadAllBytes(filePath), 30000) != MsgSrv.R_OK)
                throw new WebException("小文件上传失败！");
            completed();
        }

        private static Uri ServerUri(string path)
        {
            return new Uri("http://" + MsgConfig.ServerIPEndPoint + "/" + path);
        }

        private static string Post(Uri uri, byte[] datas, int timeout)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.SendTimeout = client.ReceiveTimeout = timeout;
                    client.Connect(uri.Host, uri.Port);
                    var stream = client.GetStream();
                    // Under HTTP/1.0 the server closes the connection after answering, and that
                    // close is what ends ReadToEnd below.
                    var head = Encoding.ASCII.GetBytes("POST " + uri.PathAndQuery + " HTTP/1.0\r\nHost: " + uri.Authority + "\r\nContent-Length: " + datas.Length + "\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(datas, 0, datas.Length);
                    var response = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    // A status line such as "HTTP/1.1 200 OK" split on spaces has the code at
                    // index 1.
                    if (response.Split(' ')[1] != "200") return null;
                    return response.Substring(response.IndexOf("\r\n\r\n") + 4);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
