/*
 * Resolves the application language to "ja" or "en" and applies it to the process.
 * GetLanguageConfig starts from the current culture's two-letter code and uses "ja" for any other
 * language. A "ja" or "en" value in the user config file's system section then overrides that
 * result. InitCulture turns the code into a specific culture, CreateIniFile makes sure the config
 * file exists, and SetLanguageConfig writes a supported code back to it.
 */
using System;
using System.Globalization;
using System.Threading;

namespace CommonUtil
{
    /// <summary>
    /// カルチャ共通関数
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class CultureUtil
    {
        /// <summary>
        /// Fallback used whenever neither the config file nor the current culture yields "ja" or
        /// "en".
        /// </summary>
        private static string DefaultLanguage => "ja";

        /// <summary>
        /// .iniファイルを作成
        /// </summary>
        public static void CreateIniFile()
        {
            // UserConfigファイルの存在確認
            if (!FileUtil.ExistsFile(NorneTia.Const.UserConfigFile))
            {
                // UserConfigファイルの作成
                FileUtil.CreateFileAndDir(NorneTia.PribedexDirectory.ApplicationData, NorneTia.Const.UserConfigFileName);
            }
        }

        /// <summary>
        /// 言語のカルチャを初期化する
        /// </summary>
        public static void InitCulture()
        {
            try
            {
                // CreateSpecificCulture turns the neutral code into a full culture, e.g. "ja" into
                // ja-JP and "en" into en-US; if it throws, the previous cultures stay and the
                // error is only logged.
                CultureInfo.CurrentCulture = CultureInfo.CreateSpecificCulture(GetLanguageConfig());
                Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentCulture;
                // The UI culture decides which localized resources are looked up, so it gets the
                // same culture as formatting.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// 言語設定ファイルから言語設定を取得する。
        /// 存在が無い場合は、現在のカルチャから言語コードを
        /// 不明場合は、DefaultLanguage（ja）を返す。
        /// </summary>
        /// <returns></returns>
        public static string GetLanguageConfig()
        {
            try
            {
                string langCode = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                // Exact, case-sensitive test; e.g. an OS culture of fr-FR gives "fr", which is
                // replaced by "ja".
                if (!(langCode.Equals("ja") || langCode.Equals("en")))
                {
                    // JAでもENでもない場合、初期値
                    langCode = DefaultLanguage;        // ja
                }

                if (FileUtil.ExistsFile(NorneTia.Const.UserConfigFile))
                {
                    IniFile iniFile = new(NorneTia.Const.UserConfigFile);
                    // A missing key yields the empty default, which fails the test below and keeps
                    // the culture-based code.
                    string lang = iniFile.GetValue(NorneTia.Const.SecSystem, NorneTia.Const.LanguageConfig, "");
                    if (lang.Equals("ja") || lang.Equals("en"))
                    {
                        langCode = lang;
                    }
                }

                return langCode;
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }

            // Reached only when reading the culture or the file throws.
            return DefaultLanguage;
        }

        /// <summary>
        /// 言語を設定ファイルに保存
        /// </summary>
        /// <param name="language"></param>
        public static void SetLanguageConfig(string language)
        {
            try
            {
                // Unsupported codes are dropped without writing or logging anything.
                if (!(language.Equals("ja") || language.Equals("en")))
                {
                    return;
                }

                IniFile iniFile = new(NorneTia.Const.UserConfigFile);
                iniFile.SetValue(NorneTia.Const.SecSystem, NorneTia.Const.LanguageConfig, language);
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }
    }
}
