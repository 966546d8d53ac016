/*
 * Thin wrappers over values under HKEY_LOCAL_MACHINE: each call opens the named subkey, acts on
 * one value and disposes the key before it returns. Reads and deletes treat a missing subkey as no
 * value (false, null or nothing done), while Write first creates any missing part of the subkey
 * path.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace Service
{
    /// <summary>
    /// HKEY_LOCAL_MACHINE のレジストリ操作 (サービスが全ユーザー分のセッションを保持する)
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class RegistryUtil
    {
        public static bool Exist(string subKey, string valueName)
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey);
            return key?.GetValue(valueName) != null;
        }

        public static void List(string subKey, out string[]? valueNames)
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey);
            valueNames = key?.GetValueNames();
        }

        public static void Read(string subKey, string valueName, out object? value)
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey);
            value = key?.GetValue(valueName);
        }

        public static void Write(string subKey, string valueName, object value)
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey);
            key.SetValue(valueName, value);
        }

        public static void Delete(string subKey, string valueName)
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey, true);
            key?.DeleteValue(valueName, false);
        }
    }
}
