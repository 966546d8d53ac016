/*
 * Keeps the in-memory list of Session objects and mirrors it to two persistent stores: one text
 * file per session through SessionFile, and chunked entries through SessionRegistry. Restore
 * rebuilds the list by loading every session file, then recovering from the registry any session
 * that has no file, and it replaces the list as its final step. Save writes one session to both
 * stores, while Add and Modify change only the in-memory list, so callers persist separately.
 * Clear and Remove delete from both stores and from the list. The Find methods are linear scans
 * over the list.
 */
namespace Service.Sessions;

using System;
using System.Runtime.Versioning;
using NorneTia;
using NorneTia.Model.Entity;
using System.Collections.Generic;
using static CommonUtil.ParseUtil;
using CommonUtil;

/// <summary>
/// セッションコレクション
/// </summary>
[SupportedOSPlatform("windows")]
internal class SessionCollection
{
    /// <summary>
    /// メンバ変数
    /// </summary>
    private List<Session> _items = new List<Session>();

    /// <summary>
    /// デフォルトコンストラクタ
    /// </summary>
    public SessionCollection()
    {
    }
    /// <summary>
    /// セッション情報配列取得
    /// </summary>
    /// <returns>セッション情報配列</returns>
    public List<Session> GetSessions()
    {
        // Returns the live list rather than a copy, so callers that add or remove items change the
        // collection directly and bypass the file and registry stores.
        return _items;
    }

    /// <summary>
    /// セッションの復元
    /// </summary>
    public void Restore()
    {
        // Any exception aborts the rest of the restore and leaves _items unchanged, because
        // assigning _items is the last step.
        try
        {
            // ファイルの復元
            List<Session> sessFile = SessionFile.LoadSessions();

            // レジストリの復元
            string[] names = SessionRegistry.List();
            // Names come back from SessionRegistry.List already decrypted, and each is compared
            // against the SessionId values loaded from files.
            foreach (string name in names)
            {
                // STEP 1. ファイルにあるか
                Session? sessTrg = sessFile.Find(ss => ss.SessionId.Equals(name));
                // A session present in both stores keeps its file version; the registry copy is
                // read only when no loaded file has that ID.
                if (sessTrg == null)
                {
                    // なければレジストリから復元
                    string sessionStr = SessionRegistry.ReadSession(name);
                    // An empty string means the registry index or one of its chunks was missing,
                    // so nothing is recovered and the registry entry is left as it is.
                    if (!sessionStr.IsEmpty())
                    {
                        Session? session = XmlToObject<Session>(sessionStr);
                        // A deserialized session without a SessionId is treated as unusable, and
                        // the else branch deletes its registry entry instead of writing a file.
                        if (session != null && !session.SessionId.IsEmpty())
                        {
                            // ファイルに保存
                            SessionFile.SaveSession(session.FilePath, sessionStr);

                            // ファイルのセッションコレクションに追加
                            sessFile.Add(session);
                        }
                        else
                        {
                            // レジストリから削除
                            SessionRegistry.Delete(name);
                        }
                    }
                }
            }

            // ステート種別逆変換
            foreach (Session ss in sessFile)
            {
                // Runs after the merge, so sessions recovered from the registry get the same token
                // type conversion as those loaded from files.
                foreach (PribedexLicense license in ss.Licenses)
                {
                    license.LicenseTokenType = TokenType.StringToTokenType(license.LicenseTokenType);
                }
            }

            // メンバ変数に設定
            _items = sessFile;
        }
        catch (Exception ex)
        {
            // Errors are only logged; the caller gets no signal that the restore failed, and the
            // collection keeps its previous contents.
            SystemLog.WriteError(ex, "", nameof(Restore), 78);
        }
    }

    /// <summary>
    /// Serializes the session once and writes the same string to its file and to the registry, so
    /// both stores hold identical copies; the in-memory list is not touched.
    /// </summary>
    internal void Save(Session ss)
    {
        try
        {
            // セッションシリアライズ
            string sessionStr = ObjectToXml<Session>(ss, "session");
            // An empty serialization is turned into an exception so that neither store is written
            // and the failure reaches the log.
            if (string.IsNullOrEmpty(sessionStr))
            {
                throw new Exception("Session is null or empty.");
            }

            // The file is written before the registry. SaveSession returns true without writing
            // when FilePath is empty, so such a session is stored only in the registry.
            SessionFile.SaveSession(ss.FilePath, sessionStr);
            // SessionRegistry.SaveSession removes any earlier entry for the same ID before writing
            // the new chunks.
            SessionRegistry.SaveSession(ss.SessionId, sessionStr);
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Save), 103);
        }
    }

    /// <summary>
    /// セッション追加
    /// </summary>
    /// <param name="ss">セッション</param>
    internal void Add(Session ss)
    {
        try
        {
            // No duplicate check is made: adding a session whose SessionId is already present
            // leaves two entries, and the Find methods then return the earlier one.
            _items.Add(ss);
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Add), 119);
        }
    }

    /// <summary>
    /// Replaces the list entry that has the same SessionId with the given object. If List.Contains
    /// already finds ss, nothing is replaced. Nothing is persisted here; Save does that.
    /// </summary>
    public void Modify(Session ss)
    {
        try
        {
            if (!_items.Contains(ss))
            {
                // セッションの取得
                Session? ss2 = FindSessionBySessionId(ss.SessionId);
                // An unknown SessionId is raised as an exception only so that it reaches the log;
                // the list stays unchanged, and the caller is not told.
                if (ss2 == null)
                {
                    throw new Exception("SessionCollection Modify Exception");
                }

                // インデックス取得
                int sessIndex = _items.IndexOf(ss2);

                // セッションの変更
                _items[sessIndex] = ss;
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Modify), 143);
        }
    }

    /// <summary>
    /// 全てのセッション情報を破棄
    /// </summary>
    internal void Clear()
    {
        try
        {
            // Each session's registry entry and file are deleted and their results are ignored. An
            // exception stops the loop before _items.Clear runs, so the remaining sessions stay in
            // the list.
            foreach (Session ss in _items)
            {
                SessionRegistry.Delete(ss.SessionId);

                SessionFile.DeleteSession(ss.FilePath);
            }

            _items.Clear();
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Clear), 163);
        }
    }

    /// <summary>
    /// 指定セッションの削除
    /// </summary>
    /// <param name="ss">指定セッション</param>
    /// <returns></returns>
    internal bool Remove(Session ss)
    {
        try
        {
            // Deletion runs registry first, then file, then list, and stops at the first failure.
            // A false return can therefore mean the registry entry is already gone while the file
            // and the list entry remain.
            if (!SessionRegistry.Delete(ss.SessionId))
            {
                return false;
            }

            if (!SessionFile.DeleteSession(ss.FilePath))
            {
                return false;
            }

            _items.Remove(ss);

            return true;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Remove), 187);
        }
        return false;
    }

    /// <summary>
    /// 指定セッションの存在確認
    /// </summary>
    /// <param name="sessionId">指定セッション</param>
    /// <returns></returns>
    internal bool Exist(string sessionId)
    {
        try
        {
            // The scan stops at the first session whose SessionId equals the argument.
            foreach (Session ss in _items)
            {
                if (ss.SessionId.Equals(sessionId))
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(Exist), 211);
        }
        return false;
    }

    /// <summary>
    /// サーバーURLとユーザーIDに合致したセッションを返す
    /// </summary>
    /// <param name="serverUrl">サーバーURL</param>
    /// <param name="userId">ユーザーID</param>
    /// <returns>合致したセッションを返す</returns>
    internal Session? FindSessionByServerUrlAndUserId(string serverUrl, string userId)
    {
        try
        {
            // Skips sessions whose Type matches Trial or SuperKey through CompareNoCase, as well
            // as sessions without a User. Among the rest, the first one with equal ServerUrl and
            // UserId is returned.
            foreach (Session session in _items)
            {
                //  トライアルセッションではない、スーパー認証セッションではないこと
                //  認証サーバURLが同一であること
                //  ユーザIDが同一であること
                if (!session.Type.CompareNoCase(SessionType.Trial)
                    && !session.Type.CompareNoCase(SessionType.SuperKey)
                    && session.ServerUrl.Equals(serverUrl)
                    && session.User != null && session.User.UserId.Equals(userId))
                {
                    return session;
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionByServerUrlAndUserId), 237);
        }
        return null;
    }

    /// <summary>
    /// Returns the first Trial-typed session for the URL; unlike the user lookup, it does not
    /// require a User.
    /// </summary>
    internal Session? FindSessionByServerUrlAndTrial(string serverUrl)
    {
        try
        {
            foreach (Session session in _items)
            {
                if (session.ServerUrl.Equals(serverUrl)
                    && session.Type.CompareNoCase(SessionType.Trial))
                {
                    return session;
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionByServerUrlAndTrial), 261);
        }
        return null;
    }

    /// <summary>
    /// Collects every session for the server and device key regardless of Type. If an exception is
    /// thrown mid-scan, the matches found so far are still returned.
    /// </summary>
    internal List<Session> FindSessionByServerUrlAndDeviceKey(string serverUrl, string deviceKey)
    {
        List<Session> sessList = new List<Session>();

        try
        {
            foreach (Session session in _items)
            {
                if (session.ServerUrl.Equals(serverUrl) && session.DeviceKey.Equals(deviceKey))
                {
                    sessList.Add(session);
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionByServerUrlAndDeviceKey), 287);
        }

        return sessList;
    }

    /// <summary>
    /// Same Trial and SuperKey exclusion as FindSessionByServerUrlAndUserId, but keyed on the
    /// user's Email plus the session's DeviceKey.
    /// </summary>
    internal Session? FindSessionByServerUrlAndEmailAndDeviceKey(string serverUrl, string email, string deviceKey)
    {
        try
        {
            foreach (Session session in _items)
            {
                if (!session.Type.CompareNoCase(SessionType.Trial)
                    && !session.Type.CompareNoCase(SessionType.SuperKey)
                    && session.ServerUrl.Equals(serverUrl)
                    && session.User != null && session.User.Email.Equals(email)
                    && session.DeviceKey.Equals(deviceKey))
                {
                    return session;
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionByServerUrlAndEmailAndDeviceKey), 314);
        }
        return null;
    }

    /// <summary>
    /// Returns the first session with an equal SessionId; Modify uses this to locate the entry it
    /// replaces.
    /// </summary>
    internal Session? FindSessionBySessionId(string sessionId)
    {
        try
        {
            foreach (Session session in _items)
            {
                if (session.SessionId.Equals(sessionId))
                {
                    return session;
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionBySessionId), 338);
        }
        return null;
    }

    /// <summary>
    /// テンポラリーキーでセッションを検索
    /// </summary>
    /// <param name="temporaryKey">テンポラリーキー</param>
    /// <returns>セッション</returns>
    internal Session? FindSessionByTemporaryKey(string temporaryKey)
    {
        try
        {
            foreach (Session session in _items)
            {
                if (session.TemporaryKey.Equals(temporaryKey))
                {
                    return session;
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionByTemporaryKey), 362);
        }
        return null;
    }

    /// <summary>
    /// ライセンストークンでセッションを検索
    /// </summary>
    /// <param name="licenseToken">ライセンストークン</param>
    /// <param name="licenseIndex">セッションが持つライセンスのインデックス</param>
    /// <returns>セッション</returns>
    internal Session? FindSessionByLicenseToken(string licenseToken, out int licenseIndex)
    {
        // licenseIndex stays -1 unless a match is found, so it agrees with a null return.
        licenseIndex = -1;

        try
        {
            foreach (Session session in _items)
            {
                // license取得
                foreach (PribedexLicense lic in session.Licenses)
                {
                    // ライセンストークンが一致してるか
                    if (lic.LicenseToken.Equals(licenseToken))
                    {
                        // Gives the position of the matching license within session.Licenses; for
                        // example, a match on the third license yields 2.
                        licenseIndex = session.Licenses.IndexOf(lic);

                        return session;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionByLicenseToken), 392);
        }
        return null;
    }

    /// <summary>
    /// テンポラリーキーとアプリケーションIDでセッションを検索
    /// </summary>
    /// <param name="temporaryKey">テンポラリーキー</param>
    /// <param name="applicationId">アプリケーションID</param>
    /// <param name="licenseIndex">セッションが持つライセンスのインデックス</param>
    /// <returns>セッション</returns>
    internal Session? FindSessionByTemporaryKeyAndApplicationId(string temporaryKey, string applicationId, out int licenseIndex)
    {
        licenseIndex = -1;

        try
        {
            foreach (Session session in _items)
            {
                // license取得
                foreach (PribedexLicense lic in session.Licenses)
                {
                    // アプリケーション取得
                    foreach (PribedexApplication app in lic.Applications)
                    {
                        // テンポラリーキーとアプリケーションIDが一致してるか
                        if (session.TemporaryKey.Equals(temporaryKey) && app.ApplicationId.Equals(applicationId))
                        {
                            licenseIndex = session.Licenses.IndexOf(lic);

                            return session;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionByTemporaryKeyAndApplicationId), 426);
        }
        return null;
    }

    /// <summary>
    /// デベロッパーキーとアプリケーションIDでセッションを検索
    /// </summary>
    /// <param name="developerKey">デベロッパーキー</param>
    /// <param name="applicationId">アプリケーションID</param>
    /// <returns>セッションリスト</returns>
    internal List<Session> FindSessionByDeveloperKeyAndApplicationId(string developerKey, string applicationId)
    {
        List<Session> sessionList = new List<Session>();

        try
        {
            foreach (Session session in _items)
            {
                // license取得
                foreach (PribedexLicense lic in session.Licenses)
                {
                    // アプリケーション取得
                    foreach (PribedexApplication app in lic.Applications)
                    {
                        // デベロッパーキーとアプリケーションIDが一致してるか
                        if (app.DeveloperKey.Equals(developerKey) && app.ApplicationId.Equals(applicationId))
                        {
                            // A session is added once per matching application, so a session with
                            // two matching applications, in one license or in several, appears
                            // twice in the result.
                            sessionList.Add(session);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionByDeveloperKeyAndApplicationId), 458);
        }
        return sessionList;
    }

    /// <summary>
    /// セッションIDとアプリケーションセットIDでセッションを検索
    /// </summary>
    /// <param name="sessionId">セッションID</param>
    /// <param name="applicationSetId">アプリケーションセットID</param>
    /// <param name="licenseIndex">セッションが持つライセンスのインデックス</param>
    /// <returns>セッション</returns>
    internal Session? FindSessionBySessionIdAndApplicationSetId(string sessionId, string applicationSetId, out int licenseIndex)
    {
        licenseIndex = -1;

        try
        {
            foreach (Session session in _items)
            {
                // license取得
                foreach (PribedexLicense lic in session.Licenses)
                {
                    // セッションIDとアプリケーションセットIDが一致してるか
                    if (session.SessionId.Equals(sessionId) && lic.ApplicationSetId.Equals(applicationSetId))
                    {
                        licenseIndex = session.Licenses.IndexOf(lic);

                        return session;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionBySessionIdAndApplicationSetId), 489);
        }
        return null;
    }

    /// <summary>
    /// サーバURLからセッション検索
    /// </summary>
    /// <param name="serverUrl"></param>
    /// <returns></returns>
    internal List<Session> FindSessionsByServerUrl(string serverUrl)
    {
        List<Session> sessionList = new List<Session>();

        try
        {
            foreach (Session session in _items)
            {
                if (session.ServerUrl.Equals(serverUrl))
                {
                    sessionList.Add(session);
                    
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionsByServerUrl), 514);
            // On error the partial matches are discarded and an empty list is returned, whereas
            // FindSessionByServerUrlAndDeviceKey keeps them.
            sessionList = new List<Session>();
        }
        return sessionList;
    }

    /// <summary>
    /// デベロッパーキーとアプリケーションIDから利用中のライセンスを検索
    /// </summary>
    /// <param name="developerKey"></param>
    /// <param name="applicationId"></param>
    /// <returns></returns>
    internal List<PribedexLicense> FindLicenseByDeveloperKeyAndApplicationId(string developerKey, string applicationId)
    {
        List<PribedexLicense> pribedexLicenses = new List<PribedexLicense>();

        try
        {
            foreach (Session session in _items)
            {
                // license取得
                foreach (PribedexLicense lic in session.Licenses)
                {
                    // アプリケーション取得
                    foreach (PribedexApplication app in lic.Applications)
                    {
                        // デベロッパーキーとアプリケーションIDが一致してるか
                        if (app.DeveloperKey.Equals(developerKey) && app.ApplicationId.Equals(applicationId))
                        {
                            // A license is added once per matching application inside it, so the
                            // same license can appear more than once. On an exception the partial
                            // list is replaced by an empty one.
                            pribedexLicenses.Add(lic);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindLicenseByDeveloperKeyAndApplicationId), 547);
            pribedexLicenses = new List<PribedexLicense>();
        }
        return pribedexLicenses;
    }


    /// <summary>
    /// セッションタイプでセッションを検索
    /// </summary>
    /// <param name="sessionType">セッションタイプ</param>
    /// <returns></returns>
    internal Session? FindSessionBySessionType(string sessionType)
    {
        try
        {
            foreach (Session session in _items)
            {
                // Compares Type with Equals, not with the CompareNoCase used for the Trial and
                // SuperKey checks elsewhere.
                if (session.Type.Equals(sessionType))
                {
                    return session;
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex, "", nameof(FindSessionBySessionType), 572);
        }
        return null;
    }

    /// <summary>
    /// ライセンス情報からセッションを検索
    /// </summary>
    /// <param name="license">ライセンス</param>
    /// <returns></returns>
    internal Session? FindSessionByLicense(PribedexLicense license)
    {
        // This lookup has no try/catch, so any exception reaches the caller. Ownership is decided
        // by session.Licenses.Contains.
        foreach (Session session in _items)
        {
            if (session.Licenses.Contains(license))
            {
                return session;
            }
        }

        return null;
    }
}
