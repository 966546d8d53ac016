/*
 * Writes one registry value under the session key. Its name is passed through FileUtil.Encryption
 * and picked from ten candidates, and its data is built from two random GUIDs, so repeated calls
 * overwrite at most ten values.
 */
using CommonUtil;
using System;
using System.Runtime.Versioning;

namespace Service
{
    /// <summary>
    /// セッションの分割データと同じ形のダミーデータを書き込む。名前は10個の中から選ぶので、増え続けない
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class DummyRegistryData
    {
        public static void WriteDummyData()
        {
            var random = new Random();
            string name = FileUtil.Encryption("dummy" + random.Next(10));
            string data = FileUtil.Encryption(Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));
            RegistryUtil.Write(NorneTia.PribedexRegistry.RegkeySession, name, data);
        }
    }
}
