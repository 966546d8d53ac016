/*
 * Stores sessions and related license data under registry keys, with every value name passed
 * through RegName. A session is written as chunks of at most 1000 characters, each under a new
 * GUID-based name in RegkeySession. An index entry under RegkeySessionId holds the encrypted,
 * comma-joined list of those GUIDs, and ReadSession and Delete follow that index to reassemble or
 * remove the chunks. The class also records imported license tokens and trial end dates, stored as
 * seconds from Const.TermBaseDT.
 */
namespace Service.Sessions;

using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using NorneTia;
using CommonUtil;

/// <summary>
/// セッションレジストリ操作
/// </summary>
[SupportedOSPlatform("windows")]
public static class SessionRegistry
{
    /// <summary>
    /// レジストリ登録名の作成処理
    /// 以下の方法で登録名を作成
    /// 文字列からハイフンを削除
    /// 暗号化処理
    /// </summary>
    /// <param name="name">元になる名前（ライセンストークン等）</param>
    /// <returns></returns>
    private static string RegName(string name)
    {
        // Hyphens are dropped before encryption, so two names that differ only in hyphens map to
        // the same registry name.
        return FileUtil.Encryption(name.Replace("-", string.Empty));
    }

    /// <summary>
    /// 文字列を指定されたサイズで分割する
    /// </summary>
    /// <param name="str">文字列</param>
    /// <param name="size">分割サイズ</param>
    /// <returns>分割後の文字列配列</returns>
    private static List<string> Separate(string str, int size)
    {
        try
        {
            // Example: a 2500-character string with size 1000 gives num1 = 2 and num2 = 500,
            // producing parts of 1000, 1000 and 500 characters. An empty string gives an empty
            // list, and a size of 0 throws DivideByZeroException, which is logged and also yields
            // an empty list.
            int num1 = str.Length / size;
            int num2 = str.Length % size;

            var list = new List<string>();

            for (int index = 0; index < num1; ++index)
            {
                list.Add(str.Substring(size * index, size));
            }
            if (0 < num2)
            {
                list.Add(str.Substring(size * num1));
            }

            return list;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Separate), 59);
            return new List<string>();
        }
    }

    /// <summary>
    /// セッション情報保存
    /// </summary>
    /// <param name="sessionId">セッションID</param>
    /// <param name="sessionStr">セッションファイル(暗号化済み)</param>
    public static void SaveSession(string sessionId, string sessionStr)
    {
        try
        {
            // 同じセッションがあれば削除
            if (Exist(sessionId) && !Delete(sessionId))
            {
                return;
            }

            // 登録処理
            Write(sessionId, sessionStr);
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(SaveSession), 84);
        }
    }

    /// <summary>
    /// セッションキーが存在するか
    /// </summary>
    /// <param name="sessionId">セッションID</param>
    /// <returns></returns>
    public static bool Exist(string sessionId)
    {
        try
        {
            return RegistryUtil.Exist(PribedexRegistry.RegkeySessionId, RegName(sessionId));
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Exist), 103);
            return false;
        }
    }

    /// <summary>
    /// セッションキーをリストで返す
    /// </summary>
    /// <returns></returns>
    public static string[] List()
    {
        try
        {
            RegistryUtil.List(PribedexRegistry.RegkeySessionId, out string[]? names);
            if (names == null)
            {
                return Array.Empty<string>();
            }

            for (int i = 0; i < names.Length; i++)
            {
                // Each listed name is decrypted in place, and the same array is returned.
                names[i] = FileUtil.Decryption(names[i]);
            }

            return names;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(List), 128);
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// セッション情報を返す
    /// </summary>
    /// <param name="sessionId">セッションID</param>
    /// <returns></returns>
    public static string ReadSession(string sessionId)
    {
        try
        {
            // The index value is decrypted into chunk names, and the chunks are concatenated in
            // index order. A missing index or any missing chunk returns an empty string rather
            // than a partial session.
            RegistryUtil.Read(PribedexRegistry.RegkeySessionId, RegName(sessionId), out object? val);
            if (val == null)
            {
                return string.Empty;
            }

            string ret = string.Empty;

            // 暗号化解除
            string[] splits = FileUtil.Decryption(val.ToString() ?? string.Empty).Split(',');
            foreach (string split in splits)
            {
                RegistryUtil.Read(PribedexRegistry.RegkeySession, RegName(split), out val);
                if (val == null)
                {
                    return string.Empty;
                }

                ret = ret + val.ToString();
            }

            return ret;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(ReadSession), 169);
        }
        return string.Empty;
    }

    /// <summary>
    /// 暗号化したセッションファイルをレジストリに保存
    /// </summary>
    /// <param name="sessionId">セッションID</param>
    /// <param name="sessionStr">セッション(暗号化済み)</param>
    public static void Write(string sessionId, string sessionStr)
    {
        try
        {
            // 既定サイズに分割
            List<string> splits = Separate(sessionStr, 1000);

            // 識別子生成
            string id;
            string strKeys = string.Empty;
            for (int i = 0; i < splits.Count; i++)
            {
                // Each chunk gets a new hyphen-free GUID name, so rewriting a session never reuses
                // chunk names; old chunks are removed only through Delete.
                id = Guid.NewGuid().ToString().Replace("-", string.Empty);
                RegistryUtil.Write(PribedexRegistry.RegkeySession, RegName(id), splits[i]);

                if (0 < i)
                {
                    strKeys += ",";
                }
                strKeys += id;
            }

            // The index is written after all its chunks and is encrypted as a whole; for example,
            // three chunks give "id1,id2,id3" before encryption.
            RegistryUtil.Write(PribedexRegistry.RegkeySessionId, RegName(sessionId), FileUtil.Encryption(strKeys));

            // ダミーデータ作成
            DummyRegistryData.WriteDummyData();
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Write), 214);
        }
    }

    /// <summary>
    /// セッションキーを削除
    /// </summary>
    /// <param name="sessionId">セッションID</param>
    /// <returns></returns>
    public static bool Delete(string sessionId)
    {
        try
        {
            // Chunks listed in the index are deleted before the index itself. Without an index
            // only the index name is deleted, true is returned whether or not anything existed,
            // and only an exception returns false.
            RegistryUtil.Read(PribedexRegistry.RegkeySessionId, RegName(sessionId), out object? val);
            if (val != null)
            {
                // 暗号化解除
                string[] splits = FileUtil.Decryption(val.ToString() ?? string.Empty).Split(',');
                foreach (string split in splits)
                {
                    RegistryUtil.Delete(PribedexRegistry.RegkeySession, RegName(split));
                }
            }

            RegistryUtil.Delete(PribedexRegistry.RegkeySessionId, RegName(sessionId));

            return true;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Delete), 255);
            return false;
        }
    }

    /// <summary>
    /// 登録済みリストの有無確認
    /// </summary>
    /// <param name="licenseToken">ライセンストークン名</param>
    /// <returns></returns>
    public static bool ExistImported(string licenseToken)
    {
        try
        {
            return RegistryUtil.Exist(PribedexRegistry.RegkeyImportedToken, RegName(licenseToken));
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(ExistImported), 275);

            return false;
        }
    }

    /// <summary>
    /// インポート済みライセンストークンの書き込みを行う
    /// </summary>
    /// <param name="token">インポート-ライセンストークン</param>
    public static void WriteImported(string token)
    {
        try
        {
            // ExistImported checks only whether the name is present; the stored value is a random
            // number from 1000000 to 1999999.
            RegistryUtil.Write(PribedexRegistry.RegkeyImportedToken, RegName(token), new Random().Next(1000000, 2000000));
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(WriteImported), 295);
        }
    }

    /// <summary>
    /// 指定アプリケーションセットのトライアル期限読み込む
    /// </summary>
    /// <param name="applicationSetId"></param>
    /// <returns></returns>
    public static DateTime? ReadTermDateFrom(string applicationSetId, string developerKey)
    {
        string regName = RegName(applicationSetId + developerKey);
        if (RegistryUtil.Exist(PribedexRegistry.RegkeyTermTrial, regName))
        {
            RegistryUtil.Read(PribedexRegistry.RegkeyTermTrial, regName, out object? val);
            // The stored value counts whole seconds after Const.TermBaseDT, so a value of 86400
            // reads back as one day after that base.
            int sec = int.Parse(val.ToString() ?? string.Empty);
            return Const.TermBaseDT.AddSeconds(sec);
        }

        return null;
    }

    /// <summary>
    /// 指定アプリケーションセットのトライアル期限書き込む
    /// </summary>
    /// <param name="applicationSetId"></param>
    /// <param name="licenseEndAt"></param>
    public static void WriteTermDateFrom(string applicationSetId, string developerKey, DateTime licenseEndAt)
    {
        string regName = RegName(applicationSetId + developerKey);
        // The int cast truncates fractional seconds, so the date read back can be up to a second
        // earlier than licenseEndAt.
        int sec = (int)licenseEndAt.Subtract(Const.TermBaseDT).TotalSeconds;
        RegistryUtil.Write(PribedexRegistry.RegkeyTermTrial, regName, sec);
    }
}
