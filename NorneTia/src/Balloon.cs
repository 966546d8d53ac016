/*
 * Creates and parses per-application balloon notification files whose names join a prefix, a
 * developer key and an application ID with a separator.
 */
using CommonUtil; 
using System; 
using System.IO; 
using System.Security.AccessControl; 
using System.Runtime.Versioning; 


namespace NorneTia
{
    [SupportedOSPlatform("windows")]
    public class Balloon
    {
        /// <summary>
        /// 個別バルーン通知情報書き込み
        /// </summary>
        public static void SetBalloonInfo(string devKey, string appId)
        {
            try
            {
                // Creates the directory and file if needed, then grants Everyone modify rights on
                // the file. Any failure is only logged.
                string pribedexBalloonFileName = PribedexBalloonFileName(devKey, appId);
                FileUtil.CreateFileAndDir(Const.PribedexBalloonDir, pribedexBalloonFileName);
                FileUtil.AddRuleToEveryone(Path.Combine(Const.PribedexBalloonDir, pribedexBalloonFileName), FileSystemRights.Modify, true);
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
        }

        /// <summary>
        /// 個別バルーン通知ファイル名
        /// </summary>
        public static string PribedexBalloonFileName(string devKey, string appId)
        {
            return Const.PribedexBalloonFileNamePrefix + Const.PribedexBalloonFileNameSeparator + devKey + Const.PribedexBalloonFileNameSeparator + appId;
        }

        /// <summary>
        /// 個別バルーン通知ファイルからDKとAPPを取得する
        /// </summary>
        public static string[] GetAppInfo(string fileName)
        {
            string[] dataStrArray = fileName.Split(Const.PribedexBalloonFileNameSeparator);
            int length = dataStrArray.Length;

            // Takes the last two separator-delimited parts and ignores the prefix. If devKey
            // contains the separator, only its last piece comes back. A name with fewer than two
            // parts throws IndexOutOfRangeException.
            return [dataStrArray[length - 2], dataStrArray[length - 1]];
        }
    }
}
