/*
 * Guards against a second running instance with a named mutex: CanStartup tries to create and own
 * it, and Release gives it back and disposes it.
 */
using System;
using System.Threading;

namespace CommonUtil
{
    /// <summary>
    /// 多重起動防止
    /// </summary>
    public static class MutexUtil
    {
        /// <summary>
        /// 名前付きミューテックスを取得できれば起動可 (true)。取得済みのものは Release で解放する
        /// </summary>
        public static bool CanStartup(ref Mutex? mutex, string name)
        {
            // The calling thread owns the mutex only when createdNew is true. An existing mutex is
            // disposed and null is handed back through the ref, so a later Release does nothing.
            mutex = new Mutex(true, name, out bool createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                mutex = null;
            }
            return createdNew;
        }

        /// <summary>
        /// ミューテックス解放
        /// </summary>
        public static void Release(Mutex? mutex)
        {
            if (mutex == null)
            {
                return;
            }
            try
            {
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // 別スレッドで取得したものは解放できない
            }
            mutex.Dispose();
        }
    }
}
