using System.Threading;

namespace CommonUtil
{
    /// <summary>
    /// スレッド共通関数
    /// </summary>
    public static class ThreadUtil
    {
        /// <summary>
        /// スレッドプールのワーカーと I/O スレッドの最小数・最大数を設定する
        /// </summary>
        public static void SetThreadPool(int min, int max)
        {
            ThreadPool.SetMaxThreads(max, max);
            ThreadPool.SetMinThreads(min, min);
        }
    }
}
