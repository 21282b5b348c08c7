using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;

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
            // With no path only the caller's own assembly is searched; with a path every assembly
            // in that directory is loaded as a plugin source.
            var catalog = new AggregateCatalog();
            if (path == null)
                catalog.Catalogs.Add(new AssemblyCatalog(parts.GetType().Assembly));
            else
                catalog.Catalogs.Add(new DirectoryCatalog(path));

            // The container is not kept or disposed, so composed parts live on only through the
            // references set on parts.
            var container = new CompositionContainer(catalog);
            // ComposeParts throws if an import cannot be satisfied, for example when a required
            // single import has no matching export.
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
            var args = m as MessageArgs;
            // The handlers are called without a null check, so this throws NullReferenceException
            // if nobody subscribed; m must be a MessageArgs or null is passed on.
            OnMessageReciveError(null, args);
        }
        private void MessageRecived<T>(object m)
        {
            var args = m as MessageArgs;
            OnMessageRecived(null, args);
        }
    }
    #endregion
}
