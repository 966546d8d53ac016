/*
 * Runs a callback forever on its own background thread and sleeps for the interval before each
 * call, so the first call comes one interval after Start.
 */
using System;
using System.Threading;

namespace CommonUtil
{
    /// <summary>
    /// 一定間隔でコールバックを呼ぶ監視タイマー (バックグラウンドスレッド)。前回の呼び出しが終わってから次の間隔を待つ
    /// </summary>
    public class WatchdogTimer
    {
        private readonly int _interval;
        private readonly Action _callback;

        public WatchdogTimer(int interval, Action callback)
        {
            _interval = interval;
            _callback = callback;
        }

        public void Start()
        {
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(_interval);
                    // Exceptions from the callback are not caught here.
                    _callback();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
