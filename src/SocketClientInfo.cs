/*
 * Loads the TCP client settings from appSettings once, in the static constructor on first use, and
 * MessageSender reads them on every send. Optional keys that are missing or empty fall back to a
 * 60000 ms receive timeout, 5 attempts and a 5000 ms wait between attempts.
 */
using System;
using System.Configuration;
using NHapi.Model.V24.Message;
using NHapi.Base.Model;

namespace IxviTra.Adapter.Scan.Interface
{
    /// <summary>
    /// 读取配置文件信息
    /// </summary>
    public class SocketClientInfo
    {
        public static string Address { get; set; }    
        public static int Port { get; set; }            
        public static int BufferSize { get; set; }     
        public static int ReviceTimeOut { get; set; }
        public static int ErrorRepeatCount { get; set; }        
        public static int ErrorSleepMSecodes { get; set; }  


        static SocketClientInfo()
        {
            // A missing IxviTraPort or BufferSize key makes Convert.ToInt32 return 0; a
            // non-numeric value throws, and the type initializer then fails on every later access.
            SocketClientInfo.Port = Convert.ToInt32(ConfigurationManager.AppSettings["IxviTraPort"]);
            // A missing IxviTraAddress leaves Address null, so each connect attempt throws and is
            // retried.
            SocketClientInfo.Address = ConfigurationManager.AppSettings["IxviTraAddress"];
            // A BufferSize of 0 makes every stream read return 0, so each attempt ends as a closed
            // connection.
            SocketClientInfo.BufferSize = Convert.ToInt32(ConfigurationManager.AppSettings["BufferSize"]);
            SocketClientInfo.ReviceTimeOut = String.IsNullOrEmpty(ConfigurationManager.AppSettings["ReviceTimeOut"]) ? 60000 : Convert.ToInt32(ConfigurationManager.AppSettings["ReviceTimeOut"]); //默认60秒
            SocketClientInfo.ErrorRepeatCount = String.IsNullOrEmpty(ConfigurationManager.AppSettings["ErrorRepeatCount"]) ? 5 : Convert.ToInt32(ConfigurationManager.AppSettings["ErrorRepeatCount"]); // 默认重发次数5次
            SocketClientInfo.ErrorSleepMSecodes = String.IsNullOrEmpty(ConfigurationManager.AppSettings["ErrorSleepMSecodes"]) ? 5000 : Convert.ToInt32(ConfigurationManager.AppSettings["ErrorSleepMSecodes"]); //默认等待时间5秒
        }

    }
}
