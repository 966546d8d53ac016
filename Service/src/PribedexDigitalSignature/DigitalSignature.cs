/*
 * Decides whether a file is accepted as signed by the expected publisher. Verify runs its checks
 * in order: a skip-file check, file existence, Windows Authenticode trust through VerifyTrust, and
 * a case-insensitive search for the publisher name in the signing certificate's subject. Any
 * exception yields false. VerifyTrust copies the path into native structures that mirror the
 * WinTrust layouts and calls WinVerifyTrust.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;

namespace PribedexDigitalSignature
{
    [SupportedOSPlatform("windows")]
    public static class DigitalSignature
    {
        /// <summary>
        /// 指定したファイルにデジタル署名があるか確認する。
        /// </summary>
        /// <param name="filePath">検証するファイルのパス</param>
        /// <returns>True 指定したファイルにデジタル署名があるとき。Ｆａｌｓｅ 指定したファイルにデジタル署名がないとき、または有
        /// 効な .cer ファイルが指定されていないとき</returns>
        public static bool Verify(string filePath)
        {
            try
            {
                // 確認を省略するﾌｧｲﾙがあれば確認しない
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "4030D8A6-7581-4592-9F8E-D96D0A21B4B4")))
                {
                    return true;
                }

                // ﾌｧｲﾙ存在確認する
                if (!File.Exists(filePath))
                {
                    return false;
                }

                // 署名とその証明書チェーンを検証する
                if (!VerifyTrust(filePath))
                {
                    return false;
                }

                // For a signed file, this constructor reads the signer certificate from the
                // embedded signature; an unsigned file throws, and the catch turns that into
                // false.
                using (X509Certificate2 cert = new X509Certificate2(filePath))
                {
                    // サブジェクトに発行元の名前が含まれているか
                    if (cert.Subject.IndexOf("SYSTEM Normevex CO.,LTD.", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Reached when the subject does not match, or when any step threw, because the empty
            // catch swallows the exception.
            return (false);
        }

        /// <summary>
        /// WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2) without UI: true when the file's
        /// Authenticode signature is valid and its certificate chains to a trusted root.
        /// </summary>
        private static bool VerifyTrust(string filePath)
        {
            // cbStruct must hold the marshaled size so that WinVerifyTrust can tell which
            // structure version it receives.
            var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath };
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            try
            {
                // fDeleteOld is false because pFile holds fresh memory with no earlier string to
                // free.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new WinTrustData
                {
                    cbStruct = Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = 2,        // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1,     // WTD_CHOICE_FILE
                    pFile = pFile,
                };
                // IntPtr(-1) tells WinVerifyTrust there is no interactive user. Only a return of 0
                // counts as trusted; every error code gives false. dwStateAction stays 0, so no
                // state handle is kept that would need closing.
                return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the native copy of the path string that StructureToPtr
                // allocated; freeing only the block would leak that string.
                Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// The WINTRUST_ACTION_GENERIC_VERIFY_V2 identifier, which selects the Authenticode policy
        /// provider.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Field order and types must match the native WINTRUST_FILE_INFO; hFile and pgKnownSubject
        /// stay zero, so the file is opened by its path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors WINTRUST_DATA field for field; every unused pointer and flag stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}
