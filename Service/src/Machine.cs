/*
 * Derives an identifier that is stable for each machine and user. It hashes the registry
 * MachineGuid (or the computer name when that value is missing) together with the lowercased
 * Windows user name.
 */
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Service
{
    /// <summary>
    /// 端末情報
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Machine
    {
        /// <summary>
        /// デバイスキー: マシン (MachineGuid、無ければコンピューター名) と Windows ユーザーから作る、端末とユーザーごとに一定の値
        /// </summary>
        public static string getDeviceUserId(string winUser)
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string machine = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(machine + "\\" + (winUser ?? string.Empty).ToLowerInvariant()));
            // Only the first 16 bytes of the SHA-256 hash form the GUID. Because the user name is
            // lowercased, "USER" and "user" on the same machine give the same value.
            return new Guid(hash.AsSpan(0, 16)).ToString();
        }
    }
}
