using System.Net;

namespace Galrarix.Net
{
    public static class MsgConfig
    {
        /// <summary>
        /// 当前用户ID，0 表示仅局域网
        /// </summary>
        public static int MyID { get; set; }

        /// <summary>
        /// 本机在局域网中的地址，由自己的广播得到
        /// </summary>
        public static IPEndPoint LocalIPEndPoint { get; set; }

        /// <summary>
        /// 消息服务器地址，由宿主程序设置
        /// </summary>
        public static IPEndPoint ServerIPEndPoint { get; set; }
    }
}
