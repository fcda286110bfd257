/*
 * Checks MsgPacket's wire forms with no network. It covers the byte and text round trips, what
 * malformed input gives, and the offsets where file notices and file data keep their fields.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace Galrarix.Net.Tests
{
    public class MsgPacketTests
    {
        [Fact]
        public void BytesAndTextRoundTrip()
        {
            // Content includes 59, the byte for ';', yet the text form must not contain ';',
            // because waiting packets come back joined by ';'.
            var packet = new MsgPacket { Type = MsgType.发送文本, Channel = ChannelType.普通, SendID = 11, ReceID = -7, Content = new byte[] { 1, 2, 59, 3 } };
            foreach (var copy in new[] { MsgPacket.ToPacket(packet.ToBytes()), MsgPacket.ToPacket(packet.ToString()) })
            {
                Assert.Equal(new object[] { packet.ID, packet.Type, packet.SendID, packet.ReceID }, new object[] { copy.ID, copy.Type, copy.SendID, copy.ReceID });
                Assert.Equal(packet.Content, copy.Content);
            }
            Assert.DoesNotContain(";", packet.ToString());
            Assert.NotEqual(packet.ID, new MsgPacket(0L).ID);
            // Empty text, text that is not a packet and three stray bytes each give null rather
            // than throwing.
            Assert.Null(MsgPacket.ToPacket(""));
            Assert.Null(MsgPacket.ToPacket("[-1]"));
            Assert.Null(MsgPacket.ToPacket(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void FileNoticeCarriesLengthAndServerEndPoint()
        {
            // The length goes at content bytes 16 to 23, the IPv4 address at 0 to 3 and the port
            // at 8 to 11, the places the stub server fills.
            var packet = new MsgPacket { Type = MsgType.SendFile, Content = new byte[24 + 3] };
            Array.Copy(BitConverter.GetBytes(123456789012L), 0, packet.Content, 16, 8);
            Array.Copy(new byte[] { 10, 98, 2, 2 }, 0, packet.Content, 0, 4);
            Array.Copy(BitConverter.GetBytes(40001), 0, packet.Content, 8, 4);
            var copy = MsgPacket.ToPacket(packet.ToString());
            Assert.Equal(123456789012L, copy.GetFileLength());
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.98.2.2"), 40001), copy.GetIPEndPoint());
        }

        [Fact]
        public void FileDataLayoutAsTheReceiverReadsIt()
        {
            var block = Enumerable.Range(0, 1350).Select(i => (byte)i).ToArray();
            var packet = new MsgPacket { Type = MsgType.SendFileData, Content = new byte[block.Length + 4] };
            block.CopyTo(packet.Content, 0);
            Array.Copy(BitConverter.GetBytes(37), 0, packet.Content, block.Length, 4);
            var datas = packet.ToBytes();

            // The block starts 19 bytes into the packet bytes, with the 4-byte page after it, and
            // 20 bytes are added in all. So 1354 bytes of content give 1374 bytes.
            Assert.Equal(packet.Content.Length + 20, datas.Length);
            Assert.Equal(block, datas.Skip(19).Take(datas.Length - 20 - 4).ToArray());
            var simple = MsgPacket.ToSimplePacket(datas);
            Assert.Equal(new object[] { packet.ID, MsgType.SendFileData, 37 }, new object[] { simple.ID, simple.Type, simple.Page });

            // An acknowledgement built from the parsed header carries the same page back.
            var callback = new MsgPacket(simple.ID) { Type = MsgType.Callback, Page = simple.Page };
            Assert.Equal(37, MsgPacket.ToSimplePacket(callback.ToBytes()).Page);
        }
    }
}
