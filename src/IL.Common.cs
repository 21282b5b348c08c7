using System;
using System.Diagnostics;

namespace IL.Common
{
    /// <summary>
    /// 日志事件参数
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        /// <summary>
        /// 日志内容
        /// </summary>
        public LogModel LogModel { get; set; }

        /// <summary>
        /// 日志时间
        /// </summary>
        public DateTime LogTime { get; set; }
    }

    /// <summary>
    /// 日志内容
    /// </summary>
    public class LogModel
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMsg { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// 日志类别
    /// </summary>
    public enum LogCatagories
    {
        NoCatagory,
        ScanLogger,
        ScanErrors,
        UnkownErrors
    }

    /// <summary>
    /// 系统日志：写到 System.Diagnostics.Trace，类别即 Trace 的类别
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// 记录错误
        /// </summary>
        public static void LogError(Exception ex, LogCatagories catagories)
        {
            Trace.WriteLine(ex.ToString(), catagories.ToString());
        }

        /// <summary>
        /// 记录信息
        /// </summary>
        public static void LogInfo(string message, LogCatagories catagories)
        {
            Trace.WriteLine(message, catagories.ToString());
        }
    }
}
