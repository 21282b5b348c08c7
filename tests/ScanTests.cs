/*
 * Exercises BaseScan through TestScan, which fixes the clock and can hold the scan thread inside
 * OnElapsed so a test can act while a run is in progress. It also checks where HostingMEF looks
 * for IScan implementations. The theory starts a scan, waits for the first tick and checks the
 * date given to OnDo and LastTime. It then stops the scan while that thread is still blocked and
 * watches only that thread for null-reference or disposed-object exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using IL.Common;
using IxviTra.Adapter.Scan.Interface;
using Xunit;

namespace IxviTra.Adapter.Scan.Interface.Tests
{
    public class TestScan : BaseScan
    {
        /// <summary>
        /// GetNow returns this fixed value, so the expected dates can be compared exactly.
        /// </summary>
        public DateTime Now = new DateTime(2026, 3, 5);
        public DateTime EventTime;
        public readonly ManualResetEventSlim Elapsed = new ManualResetEventSlim();
        /// <summary>
        /// Starts out set, so OnElapsed returns at once unless a test resets it first, as the
        /// theory does.
        /// </summary>
        public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim(true);
        public Thread RunThread;

        protected override long OnDo(DateTime dtEventTime, Action<LogModel> SetLog)
        {
            EventTime = dtEventTime;
            SetLog(new LogModel { Message = "scan" });
            return 1;
        }

        protected override DateTime GetNow()
        {
            return Now;
        }

        protected override void OnElapsed(DateTime elapsedTime)
        {
            RunThread = Thread.CurrentThread;
            Elapsed.Set();
            // Keeps the scan thread here for up to five seconds, so a Stop issued meanwhile lands
            // in the middle of a run.
            Stopped.Wait(5000);
        }

        public void Log(LogModel model, LogCatagories catagories)
        {
            SetLog(model, catagories);
        }
    }

    public class TestContainer : ServicesContainer
    {
    }

    public class ScanTests
    {
        /// <summary>
        /// With AddMinusDay true, OnDo is expected to get Now plus one day and LastTime to be Now
        /// minus one day. With false, both are expected to equal Now.
        /// </summary>
        [Theory]
        [InlineData(true, 1, -1)]
        [InlineData(false, 0, 0)]
        public void ScanLoopShiftsTheDateAndStopEndsIt(bool addMinusDay, int doShift, int lastShift)
        {
            var scan = new TestScan { AddMinusDay = addMinusDay, Interval = 10 };
            var messages = new List<string>();
            scan.MessageLog = (sender, e) => { lock (messages) messages.Add(e.LogModel.Message); };
            var runErrors = new List<Exception>();
            // Filters on the scan's own thread so that exceptions raised elsewhere, such as in
            // other tests, are not counted.
            EventHandler<FirstChanceExceptionEventArgs> watch = (sender, e) =>
            {
                if (Thread.CurrentThread == scan.RunThread && (e.Exception is NullReferenceException || e.Exception is ObjectDisposedException))
                    lock (runErrors) runErrors.Add(e.Exception);
            };

            scan.Stopped.Reset();
            Assert.Equal(1, scan.Start());
            Assert.True(scan.Elapsed.Wait(5000));
            Assert.Equal(scan.Now.AddDays(doShift), scan.EventTime);
            Assert.Equal(scan.Now.AddDays(lastShift), scan.LastTime);

            // Subscribed only around Stop and the resumed run, so exceptions from earlier in the
            // run are not counted.
            AppDomain.CurrentDomain.FirstChanceException += watch;
            scan.Stop();
            // Releases the held OnElapsed only after Stop, so the loop resumes on a stopped scan.
            // The 200 ms sleep gives it time to finish before the handler is removed.
            scan.Stopped.Set();
            Thread.Sleep(200);
            AppDomain.CurrentDomain.FirstChanceException -= watch;
            lock (runErrors) Assert.Empty(runErrors);
            lock (messages) Assert.Contains("停止服务", messages);
            Assert.False(scan.IsRuning);
            // A second Start on the same stopped instance is expected to return 0.
            Assert.Equal(0, scan.Start());
        }

        [Fact]
        public void StartThatFailsReturnsZeroAndReportsTheError()
        {
            // A negative interval is what makes Start fail here.
            var scan = new TestScan { Interval = -5 };
            LogModel logged = null;
            scan.MessageLog = (sender, e) => logged = e.LogModel;

            Assert.Equal(0, scan.Start());
            Assert.StartsWith("系统错误", logged.ErrorMsg);
        }

        [Fact]
        public void LogsReachTheTraceUnderTheirCategory()
        {
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                var scan = new TestScan { Interval = 10 };
                scan.Log(new LogModel { Message = "disk full" }, LogCatagories.ScanErrors);
                // Set after the direct Log call, so only the scan loop's own log reaches a
                // throwing listener. The test expects that exception to be traced under
                // UnkownErrors.
                scan.MessageLog = (sender, e) => { throw new InvalidOperationException("listener broke"); };
                scan.Start();
                Assert.True(scan.Elapsed.Wait(5000));
                scan.Stop();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Trace.WriteLine(message, category), as LogHelper calls it, produces this "category:
            // message" form.
            Assert.Contains("ScanErrors: disk full", trace.ToString());
            Assert.Contains("UnkownErrors: System.InvalidOperationException: listener broke", trace.ToString());
        }

        [Fact]
        public void HostingMefSearchesTheFolderOrElseThePartsAssembly()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // The copy sits under another name so that the folder search has to find TestScan by
            // its export, not by file name.
            File.Copy(typeof(TestScan).Assembly.Location, Path.Combine(folder, "Scanners.dll"));
            var fromFolder = new ServicesContainer();
            HostingMEF.SatisfyImports(fromFolder, folder);
            Assert.Contains(fromFolder.Scanners, s => s.GetType().Name == "TestScan");

            var fromLibrary = new ServicesContainer();
            // With no folder, the container type's assembly is searched. ServicesContainer's
            // assembly yields no scanners, while TestContainer, declared here, yields exactly
            // TestScan.
            HostingMEF.SatisfyImports(fromLibrary);
            Assert.Empty(fromLibrary.Scanners);

            var fromTests = new TestContainer();
            HostingMEF.SatisfyImports(fromTests);
            Assert.IsType<TestScan>(Assert.Single(fromTests.Scanners));
        }
    }
}
