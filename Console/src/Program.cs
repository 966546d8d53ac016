using System;
using System.Runtime.Versioning;
using CommonUtil;
using NorneTia;

namespace Console
{
    /// <summary>
    /// The console's start: the Agent's watchdog starts PribedexConsole3.exe with no arguments.
    /// </summary>
    [SupportedOSPlatform("windows")]
    class Program
    {
        [STAThread]
        public static int Main()
        {
            try
            {
                CultureUtil.InitCulture();
                var app = new System.Windows.Application();
                app.Run(new ConsoleWindow());
                return 0;
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
            }
            return -1;
        }
    }
}
