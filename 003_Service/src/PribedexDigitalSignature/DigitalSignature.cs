using System;
using System.IO;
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

            return (false);
        }
    }
}
