/*
 * Records and reads back, per application ID, a version the user chose to skip, stored as a value
 * under a HKEY_CURRENT_USER subkey. Skip writes the version under the name SkipVersionRegName
 * gives, and SkipVersionFromReg checks that the value exists, reads it and parses it into a
 * System.Version. The three registry helpers each open and dispose the key within one call, so no
 * key stays open between calls.
 */
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;

namespace Updater
{
    [SupportedOSPlatform("windows")]
    class RegistryUtil
    {
        /// <summary>
        /// 指定されたバージョンをスキップする
        /// </summary>
        /// <param name="appId">アプリケーションID</param>
        /// <param name="version">バージョン</param>
        [SupportedOSPlatform("windows")]
        public static void Skip(string appId, string version)
        {
            var name = SkipVersionRegName(appId);
            WriteRegistry(NorneTia.PribedexRegistry.RegkeySkipVersion, name, version);
        }

        /// <summary>
        /// レジストリに登録する名前
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public static string SkipVersionRegName(string appId)
        {
            // The value name is the application ID unchanged, so each application keeps at most
            // one skipped version and a later Skip overwrites the earlier one.
            return appId;
        }

        /// <summary>
        /// レジストリからバージョンを取り出す
        /// </summary>
        /// <param name="name">バージョン</param>
        /// <returns>バージョン</returns>
        public static System.Version SkipVersionFromReg(string name)
        {
            // A missing subkey or value gives null rather than a Version, so callers must check
            // for null.
            if (!ExistRegistry(NorneTia.PribedexRegistry.RegkeySkipVersion, name))
            {
                return null;
            }

            object val;
            ReadRegistry(NorneTia.PribedexRegistry.RegkeySkipVersion, name, out val);

            var str = val?.ToString();
            if( str == null )
                str = string.Empty;

            // Version parses "1.2.3" into major 1, minor 2 and build 3; text that is not in that
            // dotted form makes the constructor throw instead of returning null.
            return new System.Version(str);
        }


        /// <summary>
        /// レジストリにキーが存在するか？
        /// </summary>
        /// <param name="subkey">サブキー↑作成するレジストリキー名</param>
        /// <param name="name">値の名前</param>
        public static bool ExistRegistry(string subkey, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkey))
            {
                if (key?.GetValue(name) == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// レジストリに保存
        /// </summary>
        /// <param name="subkey">サブキー↑作成するレジストリキー名</param>
        /// <param name="name">値の名前</param>
        /// <param name="val">値</param>
        public static void WriteRegistry(string subkey, string name, object val)
        {
            // CreateSubKey opens the subkey or creates it together with any missing parent keys,
            // so the first Skip needs no setup.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subkey))
            {
                if (key == null)
                {
                    return;
                }
                key.SetValue(name, val);
            }
        }


        /// <summary>
        /// レジストリから読込
        /// </summary>
        /// <param name="subkey">サブキー↑作成するレジストリキー名</param>
        /// <param name="name">値の名前</param>
        /// <returns></returns>
        public static void ReadRegistry(string subkey, string name, out object val)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkey))
            {
                val = key?.GetValue(name);
            }
        }
    }
}
