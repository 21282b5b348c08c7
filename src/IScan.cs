using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using IL.Common;

namespace IxviTra.Adapter.Scan.Interface
{
    /// <summary>
    /// InheritedExport makes every class implementing this interface a MEF export of IScan, so
    /// scanners are discovered without their own Export attribute.
    /// </summary>
    [InheritedExport]
    public interface IScan
    {
        /// <summary>
        /// 错误日志委托事件
        /// </summary>
        MessageLogDelegate MessageLog { get; set; }

        /// <summary>
        /// 启动扫描
        /// </summary>
        /// <returns></returns>
        int Start();

        /// <summary>
        /// 停止扫描
        /// </summary>
        /// <returns></returns>
        int Stop();

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="dtEventTime"></param>
        /// <returns></returns>
        long Do(DateTime dtEventTime);

        /// <summary>
        /// 事件间周时间
        /// </summary>
        int Interval { get; set; }

        /// <summary>
        /// 是否正在运行
        /// </summary>
        bool IsRuning { get; }
    }

    /// <summary>
    /// 日志委托
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void MessageLogDelegate(object sender, LogEventArgs e);

}
