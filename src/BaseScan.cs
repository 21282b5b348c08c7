/*
 * Runs a repeating scan on a System.Timers.Timer. Start wires a one-shot Elapsed handler that
 * takes a reference time from GetNow, passes a target date to Do (which forwards to the subclass's
 * OnDo), updates LastTime and then rearms the timer, so runs never overlap and each waits a full
 * Interval after the previous one ends. Stop and Dispose close and null the timer under timerLock,
 * which the rearm step also takes, and once the timer is null the instance cannot be started
 * again. Log entries go to the MessageLog delegate and, through the two-argument SetLog, also to
 * the system log.
 */
using System;
using IL.Common;
using System.Timers;

namespace IxviTra.Adapter.Scan.Interface
{
    #region


    //扫描基类
    public abstract class BaseScan : IScan, IDisposable
    {
        /// <summary>
        /// 扫描间歇时间
        /// </summary>
        private int interval = 0;

        //日志委托
        private MessageLogDelegate messageLog;
        private DateTime lastTime;
        private Int64 scn_num = 0;
        private string tableName = null;

        /// <summary>
        /// 扫描日志委托
        /// </summary>
        public MessageLogDelegate MessageLog
        {
            get { return messageLog; }
            set { messageLog = value; }
        }

        /// <summary>
        /// Subclasses perform one scan here, where dtEventTime is the date chosen by the Elapsed
        /// handler or passed straight to Do. The returned count is handed back by Do unchanged, and
        /// the timer path discards it.
        /// </summary>
        protected abstract Int64 OnDo(DateTime dtEventTime, Action<LogModel> SetLog);

        /// <summary>
        /// Reference time for timed scans, whereas OnStart seeds LastTime from the local clock
        /// instead.
        /// </summary>
        protected abstract DateTime GetNow();
        

        /// <summary>
        /// 内部Timer
        /// </summary>
        private Timer timer = new Timer();

        /// <summary>
        /// Stop、Dispose与扫描结束时的重启共用此锁
        /// </summary>
        private readonly object timerLock = new object();

        /// <summary>
        /// 构造函数
        /// </summary>
        public BaseScan()
        {
            // Because this defaults to true, each timed scan targets the next day unless a
            // subclass or caller clears it.
            AddMinusDay = true;
        }


        /// <summary>
        /// 启动时设置上次扫描时间
        /// </summary>
        protected virtual void OnStart()
        {
            // An override that skips base.OnStart leaves LastTime at default(DateTime) until the
            // first scan succeeds.
            LastTime = DateTime.Now;
        }

        /// <summary>
        /// 停止
        /// </summary>
        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// 执行后
        /// </summary>
        /// <param name="elapsedTime"></param>
        protected virtual void OnElapsed(DateTime elapsedTime)
        {
        }

        /// <summary>
        /// 启动扫描
        /// </summary>
        /// <returns></returns>
        public virtual int Start()
        {
            try
            {
                // OnStart runs before the null check, so it still runs on a stopped instance that
                // then returns 0.
                OnStart();

                if (timer != null)
                {
                    // The Interval getter maps 0 to 5000 ms, and a negative value makes the
                    // Timer.Interval setter throw, which the catch below turns into a return of 0.
                    timer.Interval = this.Interval;
                    // With AutoReset off the timer fires once, and the finally block rearms it, so
                    // the next scan begins Interval ms after the previous one finishes.
                    timer.AutoReset = false;
                    // Close in Stop or Dispose disposes the timer, which raises Disposed and so
                    // calls OnStop.
                    timer.Disposed += delegate { OnStop(); };
                    timer.Elapsed += new ElapsedEventHandler(delegate(object o, ElapsedEventArgs ea)
                      {
                          try
                          {
                              var nowDay = this.GetNow();
                              var appDate = nowDay;
                              // Example: if GetNow returns day D at time t, Do receives D+1 at t
                              // and LastTime becomes D−1 at t, and with AddMinusDay off both
                              // values are t.
                              if (this.AddMinusDay)
                                 appDate =  appDate.AddDays(1);
                              this.Do(appDate);
                              if (this.AddMinusDay)
                                  LastTime = nowDay.AddDays(-1);
                              else LastTime = nowDay;
                              // If Do throws, the LastTime update and OnElapsed are skipped, the
                              // exception is logged, and the timer still rearms.
                              OnElapsed(nowDay);
                          }
                          catch (Exception ex)
                          {
                              LogHelper.LogError(ex, LogCatagories.ScanErrors);
                          }
                          finally
                          {
                              // Stop or Dispose may have closed the timer during the run.
                              lock (timerLock)
                              {
                                  // The lock orders this step with Stop and Dispose: either the
                                  // rearm finishes first and Close then stops it, or the timer is
                                  // already null and no further run is scheduled.
                                  if (timer != null)
                                      timer.Start(); //启动事件
                              }
                          }
                      });
                    // The first scan runs one Interval after Start, not at once.
                    timer.Start(); //启动事件
                }
                else
                {
                    // Only reached after Stop or Dispose has nulled the timer; a stopped scanner cannot be
                    // restarted.
                    return 0;
                }
                return 1;
            }
            catch (Exception ex)
            {
                //记录日志
                var logModel = new LogModel();
                // Only ErrorMsg is set, and the one-argument SetLog delivers it to MessageLog
                // alone, while the exception itself goes to the scan log on the following line.
                logModel.ErrorMsg = string.Format("系统错误:{0}\r\n{1}", ex.Message, ex.StackTrace);
                SetLog(logModel);

                LogHelper.LogError(ex, LogCatagories.ScanLogger);
                return 0;
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        /// <returns></returns>
        public virtual int Stop()
        {
            //停止服务
            if (timer != null)
            {
                var logModel = new LogModel();
                logModel.Message = "停止服务";
                // The notice is sent only while a timer exists, so a second Stop logs nothing yet
                // still returns 1.
                SetLog(logModel);

                lock (timerLock)
                {
                    timer.Stop();
                    timer.Close();
                    timer = null;
                }
            }
            return 1;
        }

        public Int64 Do(DateTime dtEventTime)
        {
            // The method group SetLog converts to Action<LogModel> through the one-parameter
            // overload, so OnDo's entries reach MessageLog but not LogHelper.
            return OnDo(dtEventTime, SetLog);
        }

        /// <summary>
        /// 上次扫描时间
        /// </summary>
        public DateTime LastTime
        {
            get { return lastTime; }
            set { lastTime = value; }
        }

        /// <summary>
        /// 扫描间歇时间
        /// </summary>
        public virtual int Interval
        {
            // An unset or zeroed interval reads as the 5000 ms default.
            get
            {
                //默认5秒
                if (interval == 0)
                    return 5000;
                return interval;
            }
            set { interval = value; }
        }

        /// <summary>
        /// 起始编码
        /// </summary>
        public Int64 SCN_NUM
        {
            get { return scn_num; }
            set { scn_num = value; }
        }

        /// <summary>
        /// 取最大编码
        /// </summary>
        public virtual Int64 GetMaxSCN()
        {
            // The base returns 0 and subclasses override it.
            return 0;
        }

        /// <summary>
        /// 表名
        /// </summary>
        public virtual string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }


        /// <summary>
        /// 是否正在运行
        /// </summary>
        public bool IsRuning
        {
            get
            {
                if (timer == null)
                {
                    return false;
                }
                // With AutoReset off, Enabled is false between firing and rearming, so this
                // reports false while a scan is in progress.
                return timer.Enabled;
            }
        }



        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Unlike Stop, this logs nothing, and both leave timer null so a later Start returns
            // 0.
            lock (timerLock)
            {
                if (timer != null)
                    timer.Close();
                timer = null;
            }
        }

        /// <summary>
        /// 当校准日期。是否加一天。适应《ord_anti_record》等特殊情况。
        /// </summary>
        public virtual bool AddMinusDay { get; set; }


        /// <summary>
        /// 输出日志
        /// </summary>
        /// <param name="model"></param>
        protected void SetLog(LogModel model)
        {
            try
            {
                // Exceptions thrown by the MessageLog handler are caught here, so a failing
                // handler cannot abort a scan or Start's error path.
                if (MessageLog != null)
                    MessageLog(this, new LogEventArgs { LogModel = model, LogTime = DateTime.Now });
            }
            catch (Exception ex)
            {
                //记录系统日志
                LogHelper.LogError(ex, LogCatagories.UnkownErrors);
            }
        }

        /// <summary>
        /// 输出信息到系统日志
        /// </summary>
        /// <param name="model"></param>
        /// <param name="catagories"></param>
        protected void SetLog(LogModel model, LogCatagories catagories = LogCatagories.NoCatagory)
        {
            // The model goes to MessageLog first, then only its Message, not ErrorMsg, is written
            // to the system log under the given category.
            SetLog(model);
            LogHelper.LogInfo(model.Message, catagories);
        }

       
    }

    #endregion
}
