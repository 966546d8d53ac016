/*
 * Reads and writes serialized sessions as UTF-8 text files. SessionCollection.Restore calls
 * LoadSessions to read every *.txt file in the session directory, each one parsed by LoadSession,
 * while SaveSession and DeleteSession keep single files in step with the registry copy. Every
 * method logs exceptions and returns false, null or an empty list instead of throwing.
 */
namespace Service.Sessions;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using NorneTia;
using NorneTia.Model.Entity;
using CommonUtil;
using static CommonUtil.ParseUtil;

/// <summary>
/// セッションファイル操作
/// </summary>
[SupportedOSPlatform("windows")]
public static class SessionFile
{
    /// <summary>
    /// セッションファイルの保存
    /// </summary>
    /// <param name="filePath">ファイルパス</param>
    /// <param name="sessionStr">セッションファイル(暗号化済み)</param>
    /// <returns></returns>
    public static bool SaveSession(string filePath, string sessionStr)
    {
        bool bRet = false;

        try
        {
            // An empty path counts as success without writing anything, which is why Save leaves
            // sessions without a FilePath only in the registry.
            if (filePath.IsEmpty())
            {
                return true;
            }

            // アプリケーション直下のディレクトリ作成
            Util.CreateAppDirectory();

            using StreamWriter fs = new StreamWriter(filePath, false, Encoding.UTF8);

            // The writer was opened with append set to false, so an existing file is overwritten
            // rather than extended.
            fs.Write(sessionStr);

            bRet = true;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(SaveSession), 45);
        }

        return bRet;
    }

    /// <summary>
    /// セッションファイルのロード
    /// </summary>
    /// <param name="filePath">ファイルパス</param>
    /// <returns></returns>
    public static Session? LoadSession(string filePath)
    {
        try
        {
            // アプリケーション直下のディレクトリ作成
            Util.CreateAppDirectory();

            // FileShare.ReadWrite lets the file be read while another handle has it open for
            // writing.
            using var fileStream =
                new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            using var streamReader =
                new StreamReader(fileStream, Encoding.UTF8);

            string strFile = streamReader.ReadToEnd();

            return ParseUtil.XmlToObject<Session>(strFile);
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(LoadSession), 75);
        }
        return null;
    }

    /// <summary>
    /// 全てのセッションファイルをロードしてセッション配列作成
    /// </summary>
    /// <returns></returns>
    public static List<Session> LoadSessions()
    {
        try
        {
            List<string> files = FileUtil.FindFile(PribedexDirectory.Session, "*.txt", false);

            var ss = new List<Session>();

            foreach (string file in files)
            {
                Session? session = LoadSession(file);
                // A file that fails to load is logged inside LoadSession and skipped, so one bad
                // file does not stop the others from loading.
                if (session != null)
                {
                    ss.Add(session);
                }
            }
            return ss;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(LoadSessions), 103);
            // エラーはスルーする
            return new List<Session>();
        }
    }

    public static bool DeleteSession(string filePath)
    {
        try
        {
            return FileUtil.DeleteFile(filePath);
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(DeleteSession), 121);
            return false;
        }
    }
}
