/*
 * Loads MEF parts and exchanges HL7 messages over TCP. HostingMEF.SatisfyImports builds a catalog
 * and fills the imports of a given object. MessageSender.SendMessage encodes a message, raises
 * OnMessageSending, then tries up to SocketClientInfo.ErrorRepeatCount times to send it in an MLLP
 * frame and read a framed reply. The parsed reply or the last error text goes, in a MessageArgs
 * carrying the request's ID and type, to OnMessageRecived or OnMessageReciveError, on the calling
 * thread or a background one depending on ReciveAync.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using NHapi.Base.Model;

namespace IxviTra.Adapter.Scan.Interface
{
    public class HostingMEF
    {
        /// <summary>
        /// 组件加载MEF
        /// </summary>
        /// <param name="parts"></param>
        /// <param name="path"></param>
        public static void SatisfyImports(object parts, string path = null)
        {
            var catalog = new AggregateCatalog();
            // Without a path, only exports from the assembly that defines parts' runtime type are
            // found, whereas with a path DirectoryCatalog loads the assemblies in that directory.
            if (path == null)
                catalog.Catalogs.Add(new AssemblyCatalog(parts.GetType().Assembly));
            else
                catalog.Catalogs.Add(new DirectoryCatalog(path));

            var container = new CompositionContainer(catalog);
            // ComposeParts fills parts' imports from the catalog, for example the ImportMany list
            // on ServicesContainer.Scanners.
            container.ComposeParts(parts);
        }
    }

    #region 消息传递类
    /// <summary>
    /// 消息传递类
    /// </summary>
    public class MessageArgs : EventArgs
    {
        /// <summary>
        /// 发送消息的ID
        /// </summary>
        public string MessageID { set; get; }
        /// <summary>
        /// 发送消息的类型
        /// </summary>
        public string MessageType { set; get; }
        /// <summary>
        /// 发送的消息内容
        /// </summary>
        public string MessageContent { set; get; }
        /// <summary>
        /// 消息发送的时间
        /// </summary>
        public DateTime EventOfTime { set; get; }
        /// <summary>
        /// 附加对象
        /// </summary>
        public object Object { set; get; }
    }
    #endregion
    #region 消息发送类
    /// <summary>
    /// 消息发送类
    /// </summary>
    public class MessageSender
    {
        /// <summary>
        /// 当消息发送的时候触发的事件
        /// </summary>
        public event EventHandler<MessageArgs> OnMessageSending;
        /// <summary>
        /// 当消息发送成功的时候触发的事件
        /// </summary>
        public event EventHandler<MessageArgs> OnMessageRecived;
        /// <summary>
        /// 当消息发送失败的时候触发的事件
        /// </summary>
        public event EventHandler<MessageArgs> OnMessageReciveError;
        /// <summary>
        /// 是否正在接受消息
        /// </summary>
        public bool ReciveAync { get; set; }
        /// <summary>
        /// 解析器
        /// </summary>
        NHapi.Base.Parser.PipeParser parser = new NHapi.Base.Parser.PipeParser();
        public MessageSender()
        {
            //默认的情况下不用启动异步接受消息
            ReciveAync = false;
        }
        /// <summary>
        /// 接受消息失败
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="m"></param>
        private void MessageReciveError<T>(object m)
        {
            // Both handlers raise their event with a null sender, and the object parameter lets
            // them serve as a ParameterizedThreadStart.
            var args = m as MessageArgs;
            if (OnMessageReciveError != null)
                OnMessageReciveError(null, args);
        }
        private void MessageRecived<T>(object m)
        {
            var args = m as MessageArgs;
            if (OnMessageRecived != null)
                OnMessageRecived(null, args);
        }
        /// <summary>
        /// 发送消息：以MLLP帧发往SocketClientInfo的地址和端口，失败时重发ErrorRepeatCount次
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="message"></param>
        public void SendMessage<T>(T message) where T : IMessage
        {
            // MessageID links the sending event to the later result event, and MessageContent is
            // the pipe-encoded text framed below.
            var args = new MessageArgs { MessageID = Guid.NewGuid().ToString(), MessageType = typeof(T).Name, MessageContent = parser.Encode(message), EventOfTime = DateTime.Now, Object = message };
            if (OnMessageSending != null)
                OnMessageSending(this, args);
            var result = new MessageArgs { MessageID = args.MessageID, MessageType = args.MessageType };
            // This starts as the success handler, and only a final failed attempt switches it to
            // the error handler.
            ParameterizedThreadStart callback = MessageRecived<T>;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        // A read that outlasts ReviceTimeOut throws IOException, which counts as a
                        // failed attempt.
                        client.ReceiveTimeout = SocketClientInfo.ReviceTimeOut;
                        client.Connect(SocketClientInfo.Address, SocketClientInfo.Port);
                        var stream = client.GetStream();
                        // MLLP framing: start byte 0x0B, then the message, then end byte 0x1C and
                        // a carriage return.
                        var frame = Encoding.UTF8.GetBytes("\x0B" + args.MessageContent + "\x1C\r");
                        stream.Write(frame, 0, frame.Length);
                        //读取回复直到结束符
                        var reply = new MemoryStream();
                        var buffer = new byte[SocketClientInfo.BufferSize];
                        int count;
                        do
                        {
                            // Reading stops once a chunk contains 0x1C, so a reply split over
                            // several reads is first joined in reply.
                            count = stream.Read(buffer, 0, buffer.Length);
                            if (count == 0)
                                throw new IOException("连接已关闭，未收到回复");
                            reply.Write(buffer, 0, count);
                        } while (Array.IndexOf(buffer, (byte)0x1C, 0, count) < 0);
                        // Trim removes framing bytes only from the ends of the text, and a parse
                        // failure on the next line also counts as a failed attempt.
                        result.MessageContent = Encoding.UTF8.GetString(reply.ToArray()).Trim('\x0B', '\x1C', '\r');
                        result.Object = parser.Parse(result.MessageContent);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    // Example: with ErrorRepeatCount 5, attempts 1 to 4 each sleep
                    // ErrorSleepMSecodes and retry, and attempt 5 gives up; a count of 0 or 1
                    // allows one attempt.
                    if (attempt >= SocketClientInfo.ErrorRepeatCount)
                    {
                        result.MessageContent = ex.Message;
                        callback = MessageReciveError<T>;
                        break;
                    }
                    Thread.Sleep(SocketClientInfo.ErrorSleepMSecodes);
                }
            }
            result.EventOfTime = DateTime.Now;
            // With ReciveAync set, SendMessage returns before the handler runs, and the background
            // thread does not keep the process alive.
            if (ReciveAync)
                new Thread(callback) { IsBackground = true }.Start(result);
            else
                callback(result);
        }
    }
    #endregion
}
