/*
 * Wraps file-system chores and native encryption for the application. The directory and file
 * helpers check for existence before acting and log failures through SystemLog rather than
 * throwing them. Encryption, Decryption and the RSA methods turn strings into byte buffers and
 * call the matching native entry point, picked by process bitness. They then decode the reported
 * number of output bytes back into a string. FindFile walks directories breadth-first with a
 * queue, and AddRuleToEveryone adds an Allow rule to a file or directory ACL. GenerateRSAKeys,
 * RSAEncrypt and RSADecrypt have no catch, so failures of their native calls reach the caller.
 */
using NorneTia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace CommonUtil
{
    /// <summary>
    /// ファイル共通関数
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class FileUtil
    {
        #region 暗号化、復号化
        /// <summary>
        /// 暗号化（32bit用メソッド）
        /// この場合、.csと.cppのstdint.hのintSizeが64bitとなる為
        /// 明示的にuintに合わせる事。
        /// </summary>
        /// <param name="src"></param>
        /// <param name="length"></param>
        /// <param name="dst"></param>
        /// <returns></returns>
        [DllImport("BsUm32.dll", EntryPoint = "encrypt", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern uint encrypt32([In, MarshalAs(UnmanagedType.LPArray)] byte[] src, uint length, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] dst);

        /// <summary>
        /// 復号化（32bit用メソッド）
        /// この場合、.csと.cppのstdint.hのintSizeが64bitとなる為
        /// 明示的にuintに合わせる事。
        /// </summary>
        /// <param name="src"></param>
        /// <param name="length"></param>
        /// <param name="dst"></param>
        /// <returns></returns>
        [DllImport("BsUm32.dll", EntryPoint = "decrypt", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern uint decrypt32([In, MarshalAs(UnmanagedType.LPArray)] byte[] src, uint length, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] dst);

        /// <summary>
        /// 暗号化
        /// </summary>
        /// <param name="src"></param>
        /// <param name="length"></param>
        /// <param name="dst"></param>
        /// <returns></returns>
        [DllImport("BsUm.dll", EntryPoint = "encrypt", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern uint encrypt64([In, MarshalAs(UnmanagedType.LPArray)] byte[] src, uint length, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] dst);

        /// <summary>
        /// 復号化
        /// </summary>
        /// <param name="src"></param>
        /// <param name="length"></param>
        /// <param name="dst"></param>
        /// <returns></returns>
        [DllImport("BsUm.dll", EntryPoint = "decrypt", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern uint decrypt64([In, MarshalAs(UnmanagedType.LPArray)] byte[] src, uint length, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] dst);
        #endregion

        #region RSA暗号化、復号化
        /// <summary>
        /// RSA暗号化（32bit用メソッド）
        /// この場合、.csと.cppのstdint.hのintSizeが64bitとなる為
        /// 明示的にuintに合わせる事。
        /// </summary>
        /// <param name="src"></param>
        /// <param name="length"></param>
        /// <param name="dst"></param>
        /// <param name="publicKey"></param>
        /// <returns></returns>
        [DllImport("BsUm32.dll", EntryPoint = "rsaEncrypt", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern uint rsaEncrypt32([In, MarshalAs(UnmanagedType.LPStr)] string src, uint length, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] dst, [In, MarshalAs(UnmanagedType.LPStr)] string publicKey);

        /// <summary>
        /// RSA復号化（32bit用メソッド）
        /// この場合、.csと.cppのstdint.hのintSizeが64bitとなる為
        /// 明示的にuintに合わせる事。
        /// </summary>
        /// <param name="src"></param>
        /// <param name="length"></param>
        /// <param name="dst"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        [DllImport("BsUm32.dll", EntryPoint = "rsaDecrypt", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern uint rsaDecrypt32([In, MarshalAs(UnmanagedType.LPStr)] string src, uint length, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] dst, [In, MarshalAs(UnmanagedType.LPStr)] string privateKey);

        /// <summary>
        /// RSA鍵生成（32bit用メソッド）
        /// この場合、.csと.cppのstdint.hのintSizeが64bitとなる為
        /// 明示的にuintに合わせる事。
        /// </summary>
        /// <param name="publicKey"></param>
        /// <param name="pubKeyLen"></param>
        /// <param name="privateKey"></param>
        /// <param name="privKeyLen"></param>
        [DllImport("BsUm32.dll", EntryPoint = "generateKeys", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern void generateKeys32([Out, MarshalAs(UnmanagedType.LPArray)] byte[] publicKey, uint pubKeyLen, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] privateKey, uint privKeyLen);

        /// <summary>
        /// RSA暗号化
        /// </summary>
        /// <param name="src"></param>
        /// <param name="length"></param>
        /// <param name="dst"></param>
        /// <param name="publicKey"></param>
        /// <returns></returns>
        [DllImport("BsUm.dll", EntryPoint = "rsaEncrypt", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern uint rsaEncrypt64([In, MarshalAs(UnmanagedType.LPStr)] string src, uint length, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] dst, [In, MarshalAs(UnmanagedType.LPStr)] string publicKey);

        /// <summary>
        /// RSA復号化
        /// </summary>
        /// <param name="src"></param>
        /// <param name="length"></param>
        /// <param name="dst"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        [DllImport("BsUm.dll", EntryPoint = "rsaDecrypt", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern uint rsaDecrypt64([In, MarshalAs(UnmanagedType.LPStr)] string src, uint length, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] dst, [In, MarshalAs(UnmanagedType.LPStr)] string privateKey);

        /// <summary>
        /// RSA鍵生成
        /// </summary>
        /// <param name="publicKey"></param>
        /// <param name="pubKeyLen"></param>
        /// <param name="privateKey"></param>
        /// <param name="privKeyLen"></param>
        [DllImport("BsUm.dll", EntryPoint = "generateKeys", CharSet = CharSet.Auto,
                                                CallingConvention = CallingConvention.Cdecl)]
        private static extern void generateKeys64([Out, MarshalAs(UnmanagedType.LPArray)] byte[] publicKey, uint pubKeyLen, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] privateKey, uint privKeyLen);
        #endregion

        /// <summary>
        /// ディレクト生成
        /// </summary>
        /// <param name="dir"></param>
        public static void CreateDirectory(string dir)
        {
            // Errors such as an invalid path or denied access are logged with the directory and
            // swallowed, so the directory may still be missing after the call returns.
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError($"dir={dir}, {ex}");
            }
        }

        /// <summary>
        /// ディレクトリ削除
        /// </summary>
        /// <param name="dir"></param>
        public static void DeleteDirectory(string dir)
        {
            try
            {
                // A missing directory is a no-op rather than an error.
                if (Directory.Exists(dir))
                {
                    // The true argument removes all files and subdirectories along with the
                    // directory.
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError($"dir={dir}, {ex}");
            }
        }

        /// <summary>
        /// ファイルの存在確認
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool ExistsFile(string path)
        {
            // Stays false when the check throws, so false means absent or not checkable.
            bool isExist = false;

            try
            {
                // A path that StringExtensions.IsEmpty rejects answers false without touching the
                // disk.
                if (StringExtensions.IsEmpty(path))
                {
                    return false;
                }

                isExist = File.Exists(path);
            }
            catch
            {
                // 何もしない
            }
            return isExist;
        }

        /// <summary>
        /// ファイル生成
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool CreateFileAndDir(string folderPath, string fileName)
        {
            // True only when this call created a new empty file; an existing file, an empty path
            // or any error gives false.
            bool retflg = false;

            try
            {
                if (!Directory.Exists(folderPath))
                {
                    // CreateDirectory logs and swallows its own errors, so a failure there
                    // surfaces as an exception from File.Create below and is logged again with the
                    // file path.
                    CreateDirectory(folderPath);
                }

                string filePath = Path.Combine(folderPath, fileName);

                // Checked after combining, so two empty parts that combine to an empty path are
                // rejected.
                if (StringExtensions.IsEmpty(filePath))
                {
                    return false;
                }

                // An existing file is left untouched and reported as false, not as success.
                if (File.Exists(filePath))
                {
                    return false;
                }

                // File.Create returns an open FileStream; closing it at once releases the handle
                // so the empty file can be opened by others.
                File.Create(filePath).Close();
                retflg = true;
            }
            catch(Exception ex)
            {
                // The path is combined again because filePath exists only inside the try block.
                SystemLog.WriteError($"file={Path.Combine(folderPath, fileName)}, {ex}");
            }

            return retflg;
        }

        /// <summary>
        /// ファイル削除
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool DeleteFile(string file)
        {
            // True only when an existing file was deleted; an empty path, a missing file or an
            // error gives false.
            bool retflg = false;

            try
            {
                if (StringExtensions.IsEmpty(file))
                {
                    return false;
                }

                if (!File.Exists(file))
                {
                    return false;
                }

                File.Delete(file);
                retflg = true;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError($"file={file}, {ex}");
            }

            return retflg;
        }

        /// <summary>
        /// 指定されたファイルパスから一覧を取得する
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="searchPattern"></param>
        /// <param name="searchSubfolders"></param>
        /// <returns></returns>
        public static List<string> FindFile(string dir, string searchPattern = "*", bool searchSubfolders = false)
        {
            List<string> retlist = [];
            // Directories still to scan, seeded with dir; subdirectories join at the back, so
            // results come level by level: files of dir, then of its children, then of its
            // grandchildren.
            Queue<string> dirq = new([dir]);

            while (dirq.Count != 0)
            {
                // 現在処理対象のパス
                var crdir = dirq.Dequeue();

                // A directory whose files cannot be listed, e.g. missing or denied, is skipped
                // silently and the walk goes on.
                try
                {
                    // 現在のディレクトリにあるファイルを検索
                    string[] files = Directory.GetFiles(crdir, searchPattern, SearchOption.TopDirectoryOnly);

                    // ファイルを追加
                    retlist.AddRange(files);
                }
                catch (Exception)
                {
                    // 何もしない
                }

                // Subdirectories are listed in a separate try, so a failure to list files does not
                // stop the descent; a failure here is logged.
                try
                {
                    if (searchSubfolders)
                    {
                        // サブディレクトリを探索
                        var sdirs = Directory.GetDirectories(crdir, "*.*", SearchOption.TopDirectoryOnly);
                        if (sdirs != null)
                        {
                            foreach (var s in sdirs)
                            {
                                // サブディレクトリを処理キューに追加
                                dirq.Enqueue(s);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SystemLog.WriteError(ex);
                }
            }
            // Paths are those returned by Directory.GetFiles, prefixed by the searched directory
            // as given; the list is empty when nothing matched or dir could not be read.
            return retlist;
        }

        /// <summary>
        /// 文字列を暗号化する
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Encryption(string str)
        {
            try
            {
                // Encoding.Unicode gives UTF-16LE, two bytes for most characters, e.g. "ab"
                // becomes 4 bytes and a 12-byte output buffer.
                var srcByte = Encoding.Unicode.GetBytes(str);
                var srcLen = (int)srcByte.Length;
                // 文字列が増加する可能性も踏まえ、元のバイト数の3倍でバイト配列を用意する
                var destByte = new byte[srcLen * 3];
                uint destLen;
                // A 4-byte IntPtr means a 32-bit process, which must use the 32-bit imports; a
                // process cannot load a library of the other bitness.
                if (IntPtr.Size == 4)
                {
                    destLen = encrypt32(srcByte, (uint)srcLen, destByte);
                }
                else
                {
                    destLen = encrypt64(srcByte, (uint)srcLen, destByte);
                }
                var result = new List<byte>();
                // destLen is the byte count reported by the native call; only that prefix of the
                // buffer belongs to the result.
                for (int i = 0; i < destLen; i++)
                {
                    result.Add(destByte[i]);
                }
                // Output bytes are read as UTF-8, the same encoding Decryption uses to read its
                // input back into bytes.
                return Encoding.UTF8.GetString(result.ToArray());
            }
            catch(Exception ex)
            {
                // Any failure, including a missing library or entry point, is logged and turns
                // into an empty string.
                SystemLog.WriteError(ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// 文字列を復号化する
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Decryption(string str)
        {
            try
            {
                // UTF-8 reverses Encryption's last step, and the result is read as UTF-16 to
                // reverse its first step.
                var srcByte = Encoding.UTF8.GetBytes(str);
                var srcLen = (int)srcByte.Length;
                // 元のバイト数と同じ長さでバイト配列を用意する
                var destByte = new byte[srcLen];
                // destByte is only as large as the input, so the native call may report at most
                // srcLen bytes.
                uint destLen;
                if (IntPtr.Size == 4)
                {
                    destLen = decrypt32(srcByte, (uint)srcLen, destByte);
                }
                else
                {
                    destLen = decrypt64(srcByte, (uint)srcLen, destByte);
                }
                var result = new List<byte>();
                for (var i = 0; i < destLen; i++)
                {
                    result.Add(destByte[i]);
                }
                return Encoding.Unicode.GetString(result.ToArray());
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// RSA鍵を生成する
        /// </summary>
        /// <param name="publicKey">公開鍵</param>
        /// <param name="privateKey">秘密鍵</param>
        public static void GenerateRSAKeys(out string publicKey, out string privateKey)
        {
            // 鍵バッファを2048バイトずつ確保する
            byte[] publicKeyBuf = new byte[2048];
            // Both key buffers start zero-filled, so any unused tail stays NUL and is trimmed
            // below.
            byte[] privateKeyBuf = new byte[2048];

            // Without a catch, a missing library or entry point throws to the caller and the out
            // keys are never assigned.
            if (IntPtr.Size == 4)
            {
                generateKeys32(publicKeyBuf, (uint)publicKeyBuf.Length, privateKeyBuf, (uint)privateKeyBuf.Length);
            }
            else
            {
                generateKeys64(publicKeyBuf, (uint)publicKeyBuf.Length, privateKeyBuf, (uint)privateKeyBuf.Length);
            }

            // The whole 2048-byte buffer is decoded and trailing NULs removed, e.g. a 450-byte
            // ASCII key followed by zeros gives a 450-character string.
            publicKey = Encoding.UTF8.GetString(publicKeyBuf).TrimEnd('\0');
            privateKey = Encoding.UTF8.GetString(privateKeyBuf).TrimEnd('\0');
        }

        /// <summary>
        /// 文字列をRSAで暗号化する
        /// </summary>
        /// <param name="data">暗号化対象の文字列</param>
        /// <param name="publicKey">暗号化に使用する公開鍵</param>
        /// <returns></returns>
        public static string RSAEncrypt(string data, string publicKey)
        {
            // Fixed 4096-byte output buffer; encryptedSize reports how much of it the native call
            // filled.
            byte[] encrypted = new byte[4096];
            uint encryptedSize;

            // The string is marshalled as ANSI, so its length is counted in the ANSI bytes, which
            // are more than its UTF-16 chars where a character takes two bytes.
            uint length = 0;
            // StringToHGlobalAnsi makes a NUL-terminated ANSI copy, and scanning up to the NUL
            // counts its bytes, e.g. "abc" gives 3.
            var ansi = Marshal.StringToHGlobalAnsi(data);
            while (Marshal.ReadByte(ansi, (int)length) != 0)
            {
                length++;
            }
            // The copy serves only for counting; the LPStr parameter makes the marshaller build
            // its own ANSI copy of data for the call.
            Marshal.FreeHGlobal(ansi);

            if (IntPtr.Size == 4)
            {
                encryptedSize = rsaEncrypt32(data, length, encrypted, publicKey);
            }
            else
            {
                encryptedSize = rsaEncrypt64(data, length, encrypted, publicKey);
            }

            // Only the first encryptedSize bytes are decoded as UTF-8 into the returned string.
            return Encoding.UTF8.GetString(encrypted, 0, (int)encryptedSize);
        }

        /// <summary>
        /// 文字列をRSAで復号化する
        /// </summary>
        /// <param name="data">復号化対象の文字列</param>
        /// <param name="privateKey">秘密鍵</param>
        /// <returns></returns>
        public static string RSADecrypt(string data, string privateKey)
        {
            byte[] decrypted = new byte[4096];
            uint decryptedSize;

            if (IntPtr.Size == 4)
            {
                // Here the length is data's UTF-16 char count, which equals its ANSI byte count
                // when every character is single-byte, such as ASCII.
                decryptedSize = rsaDecrypt32(data, (uint)data.Length, decrypted, privateKey);
            }
            else
            {
                decryptedSize = rsaDecrypt64(data, (uint)data.Length, decrypted, privateKey);
            }

            // As in RSAEncrypt, only the reported number of bytes in the 4096-byte buffer is
            // decoded, as UTF-8.
            return Encoding.UTF8.GetString(decrypted, 0, (int)decryptedSize);
        }

        /// <summary>
        /// ファイルパスにアクセスルールを追加する
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <param name="fileSystem"></param>
        /// <param name="isFile"></param>
        public static void AddRuleToEveryone(string path, FileSystemRights fileSystem = FileSystemRights.Modify, bool isFile = true)
        {
            try
            {
                // Allows the given rights, Modify by default, to the account named "everyone"; the
                // rule is added, and no existing entry is removed.
                FileSystemAccessRule ruleEveryone = new(
                  new NTAccount("everyone"),
                  fileSystem,
                  AccessControlType.Allow
                  );

                // isFile picks between the file and directory ACL APIs; the same rule object
                // serves both.
                if (isFile)
                {
                    FileInfo fileInfo = new(path);
                    // Read, change, write back: the rule is merged into the current ACL, which
                    // SetAccessControl then applies; any exception is only logged, so the caller
                    // cannot tell whether the rule was applied.
                    var access = fileInfo.GetAccessControl();
                    access.AddAccessRule(ruleEveryone);
                    fileInfo.SetAccessControl(access);
                }
                else
                {
                    DirectoryInfo directoryInfo = new(path);
                    DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
                    directorySecurity.AddAccessRule(ruleEveryone);
                    directoryInfo.SetAccessControl(directorySecurity);
                }
            }
            catch(Exception ex)
            {
                // 例外発生時はログ出力のみ
                SystemLog.WriteError(ex);
            }
        }
    }
}
