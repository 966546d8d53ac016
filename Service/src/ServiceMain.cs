/*
 * Hosts the program as a Windows service. The service control manager calls OnStart, OnStop,
 * OnShutdown and OnCustomCommand, and these log a message and hand off to Procedure.Start, Stop
 * and Terminate. The public console methods run the same handlers, so the program can be driven
 * without the service manager. Every handler catches exceptions and logs them through SystemLog,
 * so a failure never reaches the caller.
 */
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Service
{
    [SupportedOSPlatform("windows")]
    public partial class ServiceMain : ServiceBase
    {
        // Shutdownする前に呼び出されるイベント
        private const int SERVICE_CONTROL_PRESHUTDOWN = 15;

        public ServiceMain()
        {
            InitializeComponent();

            // Runs after InitializeComponent so that this name replaces the designer's
            // placeholder. AutoLog makes ServiceBase record state changes in the event log, and
            // CanShutdown is required for OnShutdown to be called at system shutdown.
            this.ServiceName = NorneTia.Const.ServiceName;
            this.AutoLog = true;
            this.CanShutdown = true;
            this.CanStop = true;
        }

        /// <summary>
        /// カスタムコマンド通知
        /// </summary>
        /// <param name="command"></param>
        protected override void OnCustomCommand(int command)
        {
            try
            {
                // Code 15 is handled like a shutdown: the preshutdown message is logged, then
                // OnShutdown logs its own message and terminates Procedure. Any other code goes to
                // the base handler.
                if (command == SERVICE_CONTROL_PRESHUTDOWN)
                {
                    NorneTia.SystemLog.WriteInfo(Message.ServicePreShutdown);
                    this.OnShutdown();
                }
                else
                {
                    base.OnCustomCommand(command);
                }
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// サービスシャットダウン直前
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                NorneTia.SystemLog.WriteInfo(Message.ServiceShutdown);

                //すべて開放する
                Procedure.Terminate();
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// サービスの開始
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {

                NorneTia.SystemLog.WriteInfo(Message.ServiceStart);
                // Because exceptions are caught and only logged, a failed Procedure.Start does not
                // prevent the service from reporting that it started.
                Procedure.Start();

            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// サービスの終了
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // Asks the service manager for 3000 ms of extra time before Procedure.Stop runs;
                // ExitCode is set to 0 only when Stop returns without throwing.
                base.RequestAdditionalTime(3000);
                Procedure.Stop();
                base.ExitCode = 0;
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        public void OnStartConsole(string[] args)
        {
            try
            {
                // Each handler already catches its own exceptions, so this outer catch only covers
                // failures outside them; the same holds for the two console methods below.
                this.OnStart(args);
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        public void OnStopConsole()
        {
            try
            {
                this.OnStop();
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        public void OnShutdownConsole()
        {
            try
            {
                this.OnShutdown();
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }
    }
}
