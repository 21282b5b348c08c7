/*
 * Runs each scanner that MEF discovery puts into a ServicesContainer, then parses one ADT^A01
 * message and hands it to a MessageSender. Discovery searches the folder given as the first
 * argument, or the application's own folder when there is none. Each scanner gets a console log
 * callback and a 1000 interval, runs for 3.5 seconds and is stopped before the next one starts, so
 * scanners never overlap. The sender's sending, received and error events are also printed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IL.Common;
using IxviTra.Adapter.Scan.Interface;
using NHapi.Base.Parser;

namespace ScanHost
{
    /// <summary>
    /// Sample scanner plug-in, found only through the InheritedExport of IScan.
    /// </summary>
    public class SampleScan : BaseScan
    {
        /// <summary>
        /// Counts OnDo calls on this instance; each call returns the new count, so the first scan
        /// returns 1.
        /// </summary>
        private long runs = 0;

        protected override long OnDo(DateTime dtEventTime, Action<LogModel> SetLog)
        {
            runs++;
            SetLog(new LogModel { Message = string.Format("scan {0} for {1:yyyy-MM-dd}", runs, dtEventTime) });
            return runs;
        }

        protected override DateTime GetNow()
        {
            return DateTime.Now;
        }
    }

    /// <summary>
    /// The host: finds the scanners in the plug-in folder (first argument, else its own folder) and runs each.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // LogHelper writes through Trace, so this makes its category-prefixed lines appear on
            // the console too.
            Trace.Listeners.Add(new ConsoleTraceListener());
            var container = new ServicesContainer();
            HostingMEF.SatisfyImports(container, args.Length > 0 ? args[0] : AppContext.BaseDirectory);
            foreach (var scanner in container.Scanners)
            {
                scanner.MessageLog = (sender, e) => Console.WriteLine("{0:HH:mm:ss} {1}: {2}{3}", e.LogTime, sender.GetType().Name, e.LogModel.Message, e.LogModel.ErrorMsg);
                scanner.Interval = 1000;
                scanner.Start();
                Thread.Sleep(3500);
                scanner.Stop();
            }

            // Segments are separated by \r. PipeParser reads the ninth field, ADT^A01, and because
            // it does not begin with ACK the result is a GenericMessage.
            var message = new PipeParser().Parse("MSH|^~\\&|ScanHost|Clinic|IxviTra|Hospital|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ADT^A01|MSG0001|P|2.4\rPID|1||12345||Doe^John");
            var messageSender = new MessageSender();
            messageSender.OnMessageSending += (sender, e) => Console.WriteLine("sending {0} {1}:\n{2}", e.MessageType, e.MessageID, e.MessageContent.Replace('\r', '\n'));
            messageSender.OnMessageRecived += (sender, e) => Console.WriteLine("received {0} {1}:\n{2}", e.Object.GetType().Name, e.MessageID, e.MessageContent.Replace('\r', '\n'));
            messageSender.OnMessageReciveError += (sender, e) => Console.WriteLine("failed {0}: {1}", e.MessageID, e.MessageContent);
            messageSender.SendMessage(message);
        }
    }
}
