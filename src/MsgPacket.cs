/*
 * Converts a message between object form and a framed byte packet: a 19-byte header, the content,
 * and a trailer byte, with a Base64 text form. Parsing checks only the frame and length and
 * returns null on bad input. A simple mode keeps just the trailing page number, so file data is
 * not copied.
 */
using System;
using System.Net;

namespace Galrarix.Net
{
    /// <summary>
    /// 消息包：1字节包头、8字节ID、1字节类型、1字节频道、4字节发送者、4字节接收者、内容、1字节包尾
    /// </summary>
    public class MsgPacket
    {
        private const byte Head = 0xA5;
        private const byte Tail = 0x5A;
        /// <summary>
        /// 1 + 8 + 1 + 1 + 4 + 4 = 19, which is also the offset where content starts.
        /// </summary>
        internal const int HeadLength = 19;

        public long ID { get; set; }

        public MsgType Type { get; set; }

        public ChannelType Channel { get; set; }

        public int SendID { get; set; }

        public int ReceID { get; set; }

        public byte[] Content { get; set; }

        /// <summary>
        /// 文件分页号，存于内容的最后4个字节
        /// </summary>
        public int Page
        {
            get
            {
                // Missing or short content reads as page 0; numbers use BitConverter's machine
                // byte order throughout.
                return Content != null && Content.Length >= 4 ? BitConverter.ToInt32(Content, Content.Length - 4) : 0;
            }
            set
            {
                // Content shorter than 4 bytes is replaced, dropping its bytes; otherwise the last
                // 4 bytes are overwritten in place.
                if (Content == null || Content.Length < 4) Content = new byte[4];
                Array.Copy(BitConverter.GetBytes(value), 0, Content, Content.Length - 4, 4);
            }
        }

        public MsgPacket() : this(0L)
        {
        }

        /// <summary>
        /// id 为 0 时生成新的唯一ID
        /// </summary>
        public MsgPacket(long id)
        {
            // 0 means generate: the first 8 Guid bytes become the ID, so a parsed packet whose ID
            // field is 0 also gets a fresh one.
            ID = id != 0 ? id : BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
        }

        public MsgPacket(MsgType type) : this()
        {
            Type = type;
        }

        /// <summary>
        /// 文件长度，发送文件通知内容的第16至24字节
        /// </summary>
        public long GetFileLength()
        {
            // Needs at least 24 content bytes, otherwise BitConverter throws.
            return BitConverter.ToInt64(Content, 16);
        }

        /// <summary>
        /// 服务器写在内容开头的地址：8字节IP、4字节端口
        /// </summary>
        public IPEndPoint GetIPEndPoint()
        {
            return new IPEndPoint(BitConverter.ToInt64(Content, 0), BitConverter.ToInt32(Content, 8));
        }

        public byte[] ToBytes()
        {
            var length = Content == null ? 0 : Content.Length;
            // 10 content bytes give 19 + 10 + 1 = 30 bytes, trailer at index 29; null content
            // gives 20 bytes.
            var datas = new byte[HeadLength + length + 1];
            datas[0] = Head;
            Array.Copy(BitConverter.GetBytes(ID), 0, datas, 1, 8);
            datas[9] = (byte)Type;
            datas[10] = (byte)Channel;
            Array.Copy(BitConverter.GetBytes(SendID), 0, datas, 11, 4);
            Array.Copy(BitConverter.GetBytes(ReceID), 0, datas, 15, 4);
            if (length > 0) Array.Copy(Content, 0, datas, HeadLength, length);
            datas[datas.Length - 1] = Tail;
            return datas;
        }

        /// <summary>
        /// 文本形式（Base64，不含';'），服务器以';'连接多个包
        /// </summary>
        public override string ToString()
        {
            // Base64 output never contains ';', so packets can be joined with it.
            return Convert.ToBase64String(ToBytes());
        }

        public static MsgPacket ToPacket(byte[] datas)
        {
            return ToPacket(datas, false);
        }

        public static MsgPacket ToPacket(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                return ToPacket(Convert.FromBase64String(text));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// 只取包头及页码（内容的最后4个字节），不复制文件数据
        /// </summary>
        public static MsgPacket ToSimplePacket(byte[] datas)
        {
            return ToPacket(datas, true);
        }

        private static MsgPacket ToPacket(byte[] datas, bool simple)
        {
            // At least 20 bytes, header plus trailer, are needed.
            if (datas == null || datas.Length <= HeadLength || datas[0] != Head || datas[datas.Length - 1] != Tail) return null;
            var packet = new MsgPacket(BitConverter.ToInt64(datas, 1))
            {
                Type = (MsgType)datas[9],
                Channel = (ChannelType)datas[10],
                SendID = BitConverter.ToInt32(datas, 11),
                ReceID = BitConverter.ToInt32(datas, 15),
            };
            var length = datas.Length - HeadLength - 1;
            // Simple mode with over 4 content bytes starts 5 from the end: a 1020-byte packet
            // gives start 1015 and a 4-byte Content holding only the page. Shorter content is
            // copied whole, and empty content leaves Content null.
            var start = simple && length > 4 ? datas.Length - 5 : HeadLength;
            if (length > 0)
            {
                packet.Content = new byte[datas.Length - 1 - start];
                Array.Copy(datas, start, packet.Content, 0, packet.Content.Length);
            }
            return packet;
        }
    }
}
