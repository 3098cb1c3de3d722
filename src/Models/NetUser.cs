/*
 * Message types meant for binary serialization. MsgBase holds an ID, an error flag, a last send
 * time and a send status. NetUser adds a user name, a network endpoint, text, a login flag and
 * fields for splitting a message into packets. Both live in this assembly, and the framework types
 * in their fields, such as IPEndPoint, Guid and DateTime, are on FormatterHelper's allowed list.
 */
using System;
using System.Net;

namespace DordaNia.Models
{
    /// <summary>
    /// 消息类型
    /// </summary>
    [Serializable]
    public abstract class MsgBase
    {
        /// <summary>
        /// BinaryFormatter does not run constructors when it rebuilds an object, so this default
        /// applies only to objects created in code. A deserialized IsError comes from the stream.
        /// </summary>
        public MsgBase()
        {
            this.IsError = false;
        }
        /// <summary>
        /// 方法ID
        /// </summary>
        private Guid id;

        public Guid ID
        {
            get { return id; }
            set { id = value; }
        }
        /// <summary>
        /// ERROR
        /// </summary>
        private bool isError;

        public bool IsError
        {
            get { return isError; }
            set { isError = value; }
        }
        /// <summary>
        /// 最后发送时间
        /// </summary>
        private DateTime lastSendTime;

        public DateTime LastSendTime
        {
            get { return lastSendTime; }
            set { lastSendTime = value; }
        }

        /// <summary>
        /// 消息发送状态
        /// </summary>
        private MsgEnum msgEnum;

        public MsgEnum MsgEnum
        {
            get { return msgEnum; }
            set { msgEnum = value; }
        }

    }



    /// <summary>
    /// Binary serialization stores private fields by name, so renaming userName, netPoint or the
    /// packet fields stops data written before the rename from being read back.
    /// </summary>
    [Serializable]
    public class NetUser:MsgBase
    {
        /// <summary>
        /// These defaults describe a message sent whole: not split, already marked as the last
        /// packet, with an empty packet ID. PackNum and PackIndex stay 0.
        /// </summary>
        public NetUser(string userName, IPEndPoint netPoint)
        {

            this.UserName = userName;
            this.NetPoint = netPoint;
            isPack = false;
            IsPackEnd = true;
            PackID = Guid.Empty;
        }



        private string userName;
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        private IPEndPoint netPoint;

        /// <summary>
        /// IPEndPoint, IPAddress and AddressFamily all appear in FormatterHelper's allowed type
        /// list.
        /// </summary>
        public IPEndPoint NetPoint
        {
            get { return netPoint; }
            set { netPoint = value; }
        }
        private string msg;

        public string Msg
        {
            get { return msg; }
            set { msg = value; }
        }

        /// <summary>
        /// 是否已经登陆
        /// </summary>
        private bool isLogin;
        public bool IsLogin
        {
            get { return isLogin; }
            set { isLogin = value; }
        }

        /// <summary>
        /// 消息分包ID
        /// </summary>
        private Guid packID;

        public Guid PackID
        {
            get { return packID; }
            set { packID = value; }
        }

        /// <summary>
        /// 是否是数据流分包
        /// </summary>
        private Boolean _isPack;

        public Boolean isPack
        {
            get { return _isPack; }
            set { _isPack = value; }
        }

        /// <summary>
        /// 分包结束
        /// </summary>
        private bool isPackEnd;

        public bool IsPackEnd
        {
            get { return isPackEnd; }
            set { isPackEnd = value; }
        }

        /// <summary>
        /// 分包的个数
        /// </summary>
        private int packNum;

        public int PackNum
        {
            get { return packNum; }
            set { packNum = value; }
        }

        /// <summary>
        /// 得到包的索引
        /// </summary>
        private int packIndex;

        public int PackIndex
        {
            get { return packIndex; }
            set { packIndex = value; }
        }
    }

}
