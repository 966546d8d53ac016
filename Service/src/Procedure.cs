/*
 * Runs the service's lifetime. Start takes a single-instance mutex and exits the process if
 * another copy holds it. It then prepares folders and the thread pool, waits for the network,
 * restores sessions, starts the command server and creates the system task. Terminate and Stop
 * tear sessions down. Each stage logs its own exceptions, so a failed preparation still lets
 * processing run.
 */
using CommonUtil;
using Service.Commands;
using Service.Sessions;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Runtime.Versioning;

namespace Service
{
    //****************************************************************************************
    //* Procedure
    //****************************************************************************************

    [SupportedOSPlatform("windows")]
    public static class Procedure
    {
        #region 変数

        /// <summary>
        /// 終了のタイミング？
        /// </summary>
        public static bool IsQuit;


        /// <summary>
        /// 二重起動防止の為のMutex
        /// </summary>
        private static Mutex _mx;
        #endregion

        #region 公開関数

        /// <summary>
        /// プロシージャ開始
        /// </summary>
        public static void Start()
        {
            try
            {
                // 二重起動回避
                if (!MutexUtil.CanStartup(ref _mx, NorneTia.Const.ApplicationName))
                {
                    Environment.Exit(0);
                    return;
                }

                // pribedex3に必要な処理
                InitPribedex();

                // 処理開始
                ProcessPribedex();
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// ブラウザの終了など後始末。サービスのShutdown時点で動いている場合がある
        /// </summary>
        public static void Terminate()
        {
            try
            {
                // Set before teardown, so anything reading IsQuit sees the quit state while
                // sessions and the server are being shut down.
                IsQuit = true;

                // セッション破棄
                SessionService.DestroySessions();

                // コマンドサーバストップ
                CommandServer.QuitServer();

                // The mutex is owned by the thread that ran Start. On any other thread the release
                // error is swallowed in MutexUtil, and the mutex is only disposed.
                MutexUtil.Release(_mx);
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Service syutdown する前にセッション破棄
        /// </summary>
        public static void Stop()
        {
            // Repeats only the session teardown, so sessions are destroyed even when Terminate
            // does not run.
            try
            {
                // 確実にセッション破棄
                SessionService.DestroySessions();
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        #endregion

        #region 処理用関数

        /// <summary>
        /// プロシージャ準備
        /// </summary>
        private static void InitPribedex()
        {
            // The network check runs at most Const.ConnectionCheckTrials times, pausing
            // Const.Interval5 between checks. If the network never comes up, the loop just ends
            // and startup continues.
            try
            {
                // ユーザー設定・ログフォルダ作成
                NorneTia.Util.CreateAppDirectory();

                // .NET ThreadPool 設定
                ThreadUtil.SetThreadPool(NorneTia.Const.MinThreadPool, NorneTia.Const.MaxThreadPool);

                //ネットワークが繋がるまで待機する
                for (var i = 0; i < NorneTia.Const.ConnectionCheckTrials; i++)
                {
                    //ネットワークが繋がっているときは処理を抜ける
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        break;
                    }

                    //次試行まで待機する
                    System.Threading.Thread.Sleep(NorneTia.Const.Interval5);
                }
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// プロシージャ開始
        /// </summary>
        private static void ProcessPribedex()
        {
            // Sessions are restored before the command server starts, so the first commands it
            // accepts can already see them. An exception in any step skips the steps after it.
            try
            {
                // 残っているセッションを復元
                SessionService.RestoreSessions();

                // コマンドサーバ開始
                CommandServer.StartCommandServer();

                // pribedex3アプリケーション開始タスクを作成する
                SessionService.CreateSystemTask();
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        #endregion
    }
}
