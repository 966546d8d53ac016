/*
 * Keeps one proxy settings string under the current user's registry key. Saving passes the text
 * through DpapiEncryption.Encrypt, and reading passes it through Decrypt, so the registry holds
 * only the Base64 DPAPI output.
 */
using System.Runtime.Versioning;
namespace DraleTra
{
    [SupportedOSPlatform("windows")]
    public static class MyRegistry
    {
        private const string Key = @"Software\DraleTra";
        /// <summary>
        /// This is the name of a registry value inside Key, not a nested subkey.
        /// </summary>
        private const string SubKey = "proxy";

        public static void SaveStringToRegistry(string value)
        {
            // CreateSubKey opens the key if it already exists, so a second save overwrites the
            // earlier value.
            using var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
            if (rk != null)
            {
                rk.SetValue(SubKey, DpapiEncryption.Encrypt(value));
            }
        }

        /// <summary>
        /// Returns null only when the key itself is absent; a decrypt failure throws to the caller.
        /// </summary>
        public static string? GetStringFromRegistry()
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
            if (rk != null)
            {
                return DpapiEncryption.Decrypt((rk.GetValue(SubKey) as string)!);
            }
            return null;
        }
    }
}
