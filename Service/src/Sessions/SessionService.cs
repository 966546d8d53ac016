/*
 * Coordinates the service's sessions, held in one shared SessionCollection: it restores, adds,
 * modifies, removes and looks up sessions, and starts one background monitoring task per license
 * token. Each monitor waits for the Agent process, then repeatedly checks that its license is
 * still present and authorized and ends applications whose processes have gone. It returns the
 * license to the server when a Network license falls idle or when ValidateLicenseToken fails. Code
 * that changes sessions locks on the collection object, and monitors look the session up again
 * under that lock before acting. Two further endless loops watch for the system clock being set
 * back and verify module digital signatures each minute.
 */
using NorneTia;
using NorneTia.Model.Api;
using NorneTia.Model.Entity;
using CommonUtil;
using Service.Commands;
using System.Net;
using System.Runtime.Versioning;


namespace Service.Sessions;

/// <summary>
/// All state is static, so every caller and background task shares the same collection, the set of
/// monitored tokens and the validation cache.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SessionService
{
    // シグネチャチェックフラグ
    public static bool SignatureFlag { get; set; } = false;

    // セッションコレクション
    private static SessionCollection _ssc = new();

    // システム監視
    private static SystemWatcher _sw = new();

    // Runtime-LicenseTokenの監視スレッドが起動中のLicenseTokenを、重複して起動しないため管理する
    private static List<string> _monitoringLicenseTokens = new();

    // Runtime-LicenseTokenの最終アクセス時刻を記録する辞書
    private static Dictionary<string, DateTime> _lastGetRuntimeLicenseTokenTimes = new();

    // セッションを全て復元
    public static void RestoreSessions()
    {
        // Exceptions are only logged, so if the restore or a task start throws, sessions after
        // that point get no monitoring task until CreateSessionTask is called for them.
        try
        {
            // セッションを全て復元
            _ssc.Restore();

            List<Session> sessions = _ssc.GetSessions();
            foreach (var session in sessions)
            {
                // セッションの検証タスクを作成
                CreateSessionTask(session);
            }
        }
        catch (Exception ex)
        {
            // 例外ログ
            SystemLog.WriteError(ex);
        }
    }

    // セッション一覧を取得
    public static List<Session> GetSessions()
    {
        return _ssc.GetSessions();
    }

    // セッションを追加・変更
    public static void SetSession(Session ss)
    {
        try
        {
            // The existence check, the add or modify and the save run under one lock, so another
            // holder of the collection lock cannot change the session between them; monitoring
            // tasks start outside the lock because SessionTask skips tokens already being watched.
            lock (_ssc)
            {
                // セッションコレクションにセッションが存在しているか
                if (_ssc.Exist(ss.SessionId))
                {
                    // セッションを変更
                    _ssc.Modify(ss);
                }
                else
                {
                    // セッションを追加
                    _ssc.Add(ss);
                }

                // セッションのファイルを保存
                _ssc.Save(ss);
            }

            // セッションの検証タスクを作成
            CreateSessionTask(ss);
        }
        catch (Exception ex)
        {
            // 例外ログ
            SystemLog.WriteError(ex);
        }
    }

    // セッションを削除
    public static bool UnsetSession(Session ss)
    {
        // Stays false when the session is not in the collection, when an Auth session still holds
        // an authorized license, or when an exception is thrown; otherwise it carries the result
        // of Remove.
        bool ret = false;

        try
        {
            lock (_ssc)
            {
                if (_ssc.Exist(ss.SessionId))
                {
                    // セッションがAuthタイプであり、未返却のライセンスがあるか
                    if (ss.Type.CompareNoCase(SessionType.Auth))
                    {
                        foreach (PribedexLicense license in ss.Licenses)
                        {
                            if (license.IsAuthorized)
                            {
                                // Leaving from inside the lock releases it, and the session is
                                // kept because one of its licenses is still authorized.
                                return ret;
                            }
                        }
                    }

                    ret = _ssc.Remove(ss);
                }
            }
        }
        catch (Exception ex)
        {
            // 例外ログ
            SystemLog.WriteError(ex);
        }

        return ret;
    }

    // セッションを検索
    public static Session? FindSessionBySessionId(string sessionId)
    {
        return _ssc.FindSessionBySessionId(sessionId);
    }

    // セッションを検索
    public static Session? FindSessionByTemporaryKey(string temporaryKey)
    {
        return _ssc.FindSessionByTemporaryKey(temporaryKey);
    }

    // セッションを検索
    public static Session? FindSessionByServerUrlAndUserId(string serverUrl, string userId)
    {
        return _ssc.FindSessionByServerUrlAndUserId(serverUrl, userId);
    }

    // セッションを検索
    public static Session? FindSessionByServerUrlAndTrial(string serverUrl)
    {
        return _ssc.FindSessionByServerUrlAndTrial(serverUrl);
    }

    // セッションを検索
    public static List<Session> FindSessionsByServerUrlAndDeviceKey(string serverUrl, string deviceKey)
    {
        return _ssc.FindSessionByServerUrlAndDeviceKey(serverUrl, deviceKey);
    }

    // セッションを検索
    public static Session? FindSessionByServerUrlAndEmailAndDeviceKey(string serverUrl, string email, string deviceKey)
    {
        return _ssc.FindSessionByServerUrlAndEmailAndDeviceKey(serverUrl, email, deviceKey);
    }

    // セッションを検索
    public static Session? FindSessionByLicenseToken(string licenseToken, out int licenseIndex)
    {
        return _ssc.FindSessionByLicenseToken(licenseToken, out licenseIndex);
    }

    // セッションを検索
    public static Session? FindSessionByTemporaryKeyAndApplicationId(string temporaryKey, string applicationId, out int licenseIndex)
    {
        return _ssc.FindSessionByTemporaryKeyAndApplicationId(temporaryKey, applicationId, out licenseIndex);
    }

    // セッションを検索
    public static List<Session> FindSessionByDeveloperKeyAndApplicationId(string developerKey, string applicationId)
    {
        return _ssc.FindSessionByDeveloperKeyAndApplicationId(developerKey, applicationId);
    }

    // セッションを検索
    public static Session? FindSessionBySessionIdAndApplicationSetId(string sessionId, string applicationSetId, out int licenseIndex)
    {
        return _ssc.FindSessionBySessionIdAndApplicationSetId(sessionId, applicationSetId, out licenseIndex);
    }

    // セッションを検索
    public static List<Session> FindSessionsByServerUrl(string serverUrl)
    {
        return _ssc.FindSessionsByServerUrl(serverUrl);
    }

    // ライセンスを検索
    public static List<PribedexLicense> FindLicenseByDeveloperKeyAndApplicationId(string developerKey, string applicationId)
    {
        return _ssc.FindLicenseByDeveloperKeyAndApplicationId(developerKey, applicationId);
    }

    /// <summary>
    /// Delegates to the collection with no lock taken here, as do the other lookups.
    /// </summary>
    public static Session? FindSessionBySessionType(string sessionType)
    {
        return _ssc.FindSessionBySessionType(sessionType);
    }

    public static Session? FindSessionByLicense(PribedexLicense license)
    {
        return _ssc.FindSessionByLicense(license);
    }

    // セッションの検証タスクを作成
    public static void CreateSessionTask(Session ss)
    {
        // Starts one task per license in the session; a task whose token is empty or already
        // monitored returns at once, so calling this again for the same session adds no second
        // monitor.
        foreach (var license in ss.Licenses)
        {
            Task.Factory.StartNew(() => SessionTask(license.LicenseToken));
        }
    }

    // セッションの検証タスク
    private static void SessionTask(string licenseToken)
    {
        // An empty token has nothing to look up, so no monitor runs and the token is not recorded.
        if (licenseToken.IsEmpty())
        {
            return;
        }

        // _monitoringLicenseTokens コレクション内で licenseToken の存在確認をしているのは、
        // ①セッションコレクションに含まれるライセンスが一度のセッション番組で複数の子プロセスを起動した場合、
        // _monitoringLicenseTokens の存在確認なしの場合は、同様に子プロセスの数だけタスクが起動し、子プロセスの数だけ途中参加の命令がAgentから送信されてくるが
        // _monitoringLicenseTokens の存在確認があることで、1つのタスクが複数の子プロセスを監視するため途中参加の命令も1つのタスクが起動したことを意味する
        // ②セッション再起動後にタスクの起動確認をしているが、すでにタスクが実行されている可能性があるため存在確認をしてのタスク起動をしている
        lock (_monitoringLicenseTokens)
        {
            // Contains and Add run inside a single lock, so two tasks started for the same token
            // cannot both register it; the second one returns without monitoring.
            if (_monitoringLicenseTokens.Contains(licenseToken))
            {
                return;
            }

            _monitoringLicenseTokens.Add(licenseToken);
        }

        // Everything after registration sits inside try/finally, so the token is unregistered
        // however the task ends.
        try
        {
            // Agentが起動するまで
            while (!ProcessUtil.Exist(ProcessName.Agent)) // ここにQuit判定を入れるとisQuitがマルチスレッドの影響で変わってしまう。  Agentの状態を確認するほうがマルチスレッドの影響を受けてしまう。
            {
                // Polls at Const.Interval1 until the Agent process is present; this wait does not
                // consult Procedure.IsQuit.
                Thread.Sleep(Const.Interval1);
            }

            // The task ends on quit, on a missing or unauthorized license, or after a license
            // return; otherwise each pass sleeps Const.Interval5 and checks again.
            while (true)
            {
                // Quit命令またはセッター終了命令が無い間は繰り返し監視する
                if (Procedure.IsQuit)
                {
                    break;
                }

                // セッションを検索
                // Quit命令またはセッター終了命令を受信したらセッションは破棄されている
                var session = FindSessionByLicenseToken(licenseToken, out int licenseIndex);
                // The returned index must address an entry of session.Licenses; a negative or too
                // large index is treated like a missing session.
                if (session == null || licenseIndex < 0 || session.Licenses.Count <= licenseIndex)
                {
                    break;
                }

                // ライセンスを取得
                var license = session.Licenses[licenseIndex];
                if (!license.IsAuthorized)
                {
                    break;
                }

                // EndApplication is called for each application that has a process name and is
                // marked in use but whose process is no longer found.
                foreach (var application in license.Applications)
                {
                    // アプリケーションのプロセス名が無い場合は次へ
                    if (application.ProcessName.IsEmpty())
                    {
                        continue;
                    }

                    // プロセスを検査
                    bool exist = ProcessUtil.Exist(application.ProcessName);

                    // 子プロセスの管理
                    if (application.IsUsing && !exist)
                    {
                        // 起動中のプロセスが見つからない
                        CommandUtil.EndApplication(session, license, application, true);
                    }
                }

                // ライセンスの使用中アプリケーションがなく、ライセンス種類がネットワーク同時口数タイプであれば、
                // 返却履歴を作成し、ライセンス状態終了イベントを発行し、セッションファイルに保存する
                if (license.Applications.Find(a => a.IsUsing) == null && license.LicenseTokenType.CompareNoCase(TokenType.Network))
                {
                    // セッションコレクションを直接取り扱うため参照を保持する
                    var ssc = Service.Sessions.SessionService._ssc;

                    // Reached when no application is in use on a Network license. The session and
                    // license are looked up again under the collection lock because they may have
                    // changed since the unlocked lookup above. Then a return history file is
                    // written, the token is deleted on the server, the license is ended as
                    // Returned and the session file is saved.
                    lock (ssc)
                    {
                        // セッションを検索
                        // Quit命令またはセッター終了命令を受信したらセッションは破棄されている
                        var session1 = FindSessionByLicenseToken(licenseToken, out int licenseIndex1);
                        if (session1 == null || licenseIndex1 < 0 || session1.Licenses.Count <= licenseIndex1)
                        {
                            // A break inside the lock ends the while loop itself, so the task
                            // stops and the finally block unregisters the token.
                            break;
                        }

                        // ライセンスを取得
                        var license1 = session1.Licenses[licenseIndex1];

                        // 返却履歴の作成
                        ReturnedLicenseHistoryFile.CreateFile(session1, license1);

                        // サーバに返却
                        var res = CommandUtil.DeleteRuntimeLicenseToken(license1.LicenseToken, session1.ServerUrl);
                        // Only a 204 No Content reply marks the return as completed; any other
                        // reply still ends the license locally.
                        if (res.StatusCode == HttpStatusCode.NoContent)
                        {
                            license1.IsLicenseReturnCompleted = true;
                        }

                        // ライセンスを終了
                        CommandUtil.EndLicense(session1, license1, LicenseTokenStatusValue.Returned, false);

                        // セッションファイルを保存
                        ssc.Save(session1);

                        // The monitor stops after the license has been returned.
                        break;
                    }
                }

                // トークン検証
                if (!ValidateLicenseToken(license, session.ServerUrl, session.licenseTokenCacheDuration))
                {
                    // セッションコレクションを直接取り扱うため参照を保持する
                    var ssc = Service.Sessions.SessionService._ssc;

                    // Validation failed, so the same return sequence runs under the lock, but
                    // EndLicense receives license1's current status instead of Returned.
                    // ValidateLicenseToken records its failure reason in the status of the license
                    // object it was given.
                    lock (ssc)
                    {
                        // セッションを検索
                        // Quit命令またはセッター終了命令を受信したらセッションは破棄されている
                        var session1 = FindSessionByLicenseToken(licenseToken, out int licenseIndex1);
                        if (session1 == null || licenseIndex1 < 0 || session1.Licenses.Count <= licenseIndex1)
                        {
                            break;
                        }

                        // ライセンスを取得
                        var license1 = session1.Licenses[licenseIndex1];

                        // 返却履歴の作成
                        ReturnedLicenseHistoryFile.CreateFile(session1, license1);

                        // サーバに返却
                        var res = CommandUtil.DeleteRuntimeLicenseToken(license1.LicenseToken, session1.ServerUrl);
                        if (res.StatusCode == HttpStatusCode.NoContent)
                        {
                            license1.IsLicenseReturnCompleted = true;
                        }

                        // ライセンスを終了
                        CommandUtil.EndLicense(session1, license1, license1.LicenseTokenStatus, false);

                        // セッションファイルを保存
                        ssc.Save(session1);

                        break;
                    }
                }

                // 次の監視まで待機
                Thread.Sleep(Const.Interval5);

                // ループ続行
            }
        }
        catch (Exception ex)
        {
            // Any exception ends this monitor after logging; CreateSessionTask can start a new one
            // once the token is unregistered below.
            SystemLog.WriteError(ex);
        }
        finally
        {
            lock (_monitoringLicenseTokens)
            {
                // Removing the token lets a later CreateSessionTask call start a fresh monitor for
                // it.
                _monitoringLicenseTokens.Remove(licenseToken);
            }
        }
    }

    /// <summary>
    /// トークン検証
    /// </summary>
    /// <param name="license">ライセンス</param>
    /// <param name="serverUrl"></param>
    /// <returns>成功ならtrue、失敗ならfalse</returns>
    private static bool ValidateLicenseToken(PribedexLicense license, string serverUrl, int cacheDuration)
    {
        // The branch follows the token type: Network checks the validity period and then asks the
        // server, Borrow checks against BorrowEndAt, and Standalone and Trial check the period
        // only. Each failing branch writes a reason into license.LicenseTokenStatus before
        // returning false.
        try
        {
            if (license.LicenseTokenType.CompareNoCase(TokenType.Network))
            {
                // The period test compares now with LicenseStartAt and LicenseEndAt through
                // DateTimeUtil.LessEqual and GreaterEqual; outside that period the license is
                // Expired without any server call.
                if (DateTimeUtil.LessEqual(license.LicenseStartAt, DateTimeUtil.UtcNow()) && DateTimeUtil.GreaterEqual(license.LicenseEndAt, DateTimeUtil.UtcNow()))
                {
                    // キャッシュが存在し、まだ有効か
                    if (_lastGetRuntimeLicenseTokenTimes.TryGetValue(license.LicenseToken, out var lastAccessTime))
                    {
                        var elapsed = DateTimeUtil.UtcNow() - lastAccessTime;
                        // A success within the last cacheDuration seconds skips the server: with
                        // cacheDuration 300 and a last success 120 seconds ago, 120 < 300 returns
                        // true; at 300 seconds or more the server is asked again.
                        if (elapsed.TotalSeconds < cacheDuration)
                        {
                            // キャッシュ内にトークンが存在し、有効期限内 → 何もしない
                            return true;
                        }
                    }

                    ResponseGetRuntimeLicenseToken? res = null;

                    // Httpステータスコードが200の場合は成功
                    for (int i = 0; i < 3; i++)
                    {
                        // Makes up to three requests; each non-OK reply, including the third, is
                        // followed by a sleep of Const.Interval3 before the loop moves on.
                        res = AgentClient.GetRuntimeLicenseToken(license.LicenseToken, serverUrl);
                        if (res.StatusCode == HttpStatusCode.OK)
                        {
                            break;
                        }

                        Thread.Sleep(Const.Interval3);
                    }

                    if (res?.StatusCode == HttpStatusCode.OK)
                    {
                        // ライセンストークンが利用可能
                        if (res.Body != null && res.Body.IsAvailable)
                        {
                            // The cache time is only recorded when the server reports the token
                            // available, so failures are always rechecked on the next pass.
                            _lastGetRuntimeLicenseTokenTimes[license.LicenseToken] = DateTimeUtil.UtcNow();
                            return true;
                        }

                        // An OK reply with no body, or with IsAvailable false, marks the token
                        // Invalidate.
                        license.LicenseTokenStatus = LicenseTokenStatusValue.Invalidate;
                        return false;
                    }

                    // After three non-OK replies, the reason depends on connectivity:
                    // Disconnection when NetworkUtil reports no internet, NotResponding otherwise.
                    if (!NetworkUtil.IsInternetAvailable())
                    {
                        license.LicenseTokenStatus = LicenseTokenStatusValue.Disconnection;
                        return false;
                    }

                    license.LicenseTokenStatus = LicenseTokenStatusValue.NotResponding;
                    return false;
                }

                license.LicenseTokenStatus = LicenseTokenStatusValue.Expired;
                return false;
            }
            else if (license.LicenseTokenType.CompareNoCase(TokenType.Borrow))
            {
                // Borrow tokens end at BorrowEndAt instead of LicenseEndAt.
                if (DateTimeUtil.LessEqual(license.LicenseStartAt, DateTimeUtil.UtcNow()) && DateTimeUtil.GreaterEqual(license.BorrowEndAt, DateTimeUtil.UtcNow()))
                {
                    return true;
                }

                license.LicenseTokenStatus = LicenseTokenStatusValue.Expired;
                return false;
            }
            else if (license.LicenseTokenType.CompareNoCase(TokenType.Standalone))
            {
                if (DateTimeUtil.LessEqual(license.LicenseStartAt, DateTimeUtil.UtcNow()) && DateTimeUtil.GreaterEqual(license.LicenseEndAt, DateTimeUtil.UtcNow()))
                {
                    return true;
                }

                license.LicenseTokenStatus = LicenseTokenStatusValue.Expired;
                return false;
            }
            else if (license.LicenseTokenType.CompareNoCase(TokenType.Trial))
            {
                if (DateTimeUtil.LessEqual(license.LicenseStartAt, DateTimeUtil.UtcNow()) && DateTimeUtil.GreaterEqual(license.LicenseEndAt, DateTimeUtil.UtcNow()))
                {
                    return true;
                }

                license.LicenseTokenStatus = LicenseTokenStatusValue.Expired;
                return false;
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
        }

        // Reached after an exception, or when the token type matches none of the four types
        // checked above.
        license.LicenseTokenStatus = LicenseTokenStatusValue.Error;
        return false;
    }

    // セッションを完全破棄（Networkのみ）
    public static void DestroySessions()
    {
        try
        {
            // Holds the collection lock for the whole pass. Only authorized Network licenses are
            // handled: each gets a return history file, a server delete of its token and
            // EndLicense with Returned. An exception stops the pass for the remaining licenses.
            lock (_ssc)
            {
                // セッション一覧を取得
                List<Session> sessions = _ssc.GetSessions();

                // セッション一覧をループ
                foreach (var session in sessions)
                {
                    // ライセンス一覧をループ
                    foreach (var license in session.Licenses)
                    {
                        // Networkであればライセンス返却を行う

                        // 認証されていない状態ならライセンス返却を行わない
                        // ライセンス種別のNetworkの場合はライセンス返却を行う

                        if (!license.IsAuthorized || !license.LicenseTokenType.CompareNoCase(TokenType.Network))
                        {
                            continue;
                        }

                        // 返却履歴の作成
                        ReturnedLicenseHistoryFile.CreateFile(session, license);

                        // サーバに返却
                        var res = CommandUtil.DeleteRuntimeLicenseToken(license.LicenseToken, session.ServerUrl);
                        if (res.StatusCode == HttpStatusCode.NoContent)
                        {
                            license.IsLicenseReturnCompleted = true;
                        }

                        // ライセンスを終了
                        CommandUtil.EndLicense(session, license, LicenseTokenStatusValue.Returned, true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
        }
    }

    // システム監視タスクを作成
    public static void CreateSystemTask()
    {
        // Starts the clock watcher and the signature checker as two independent endless tasks.
        Task.Factory.StartNew(() => SystemTask());
        Task.Factory.StartNew(() => CheckSignature());
    }

    // システム監視タスク
    public static void SystemTask()
    {
        // Counts milliseconds slept since the last hourly write; each pass adds Const.Interval5,
        // the same amount passed to Thread.Sleep below.
        int waitTime = 0;

        try
        {
            while (true)
            {
                // 起動時間ファイルがない場合は作成する
                if (!_sw.Exists())
                {
                    // A missing watcher file is created and then opened before its SystemTime is
                    // compared.
                    _sw.Create();
                    _sw.Open();
                }

                // 現在時刻から1日前
                if ((DateTimeUtil.LocalNow() - _sw.SystemTime).TotalDays <= -1)
                {
                    // Triggers when the clock now reads at least one day earlier than the stored
                    // SystemTime; for example, stored noon on one day and now 11:00 the previous
                    // day gives about -1.04 days, which is <= -1.
                    SystemLog.WriteWarning($"Detect unauthorized system time manipulation. now = {DateTimeUtil.LocalNow()}, old = {_sw.SystemTime}");

                    // セッションコレクションを直接取り扱うため参照を保持する
                    var ssc = Service.Sessions.SessionService._ssc;

                    // Under the collection lock, each authorized license that is not Network is
                    // returned and ended as Returned; Network licenses are skipped here.
                    lock (ssc)
                    {
                        // セッション一覧を取得
                        List<Session> sessions = _ssc.GetSessions();

                        // セッション一覧をループ
                        foreach (var session in sessions)
                        {
                            // ライセンス一覧をループ
                            foreach (var license in session.Licenses)
                            {
                                // Network以外であれば強制終了を行う（Networkは通信チェックで検出ずみ）

                                // 認証されていない状態ならライセンス返却を行わない

                                if (!license.IsAuthorized || license.LicenseTokenType.CompareNoCase(TokenType.Network))
                                {
                                    continue;
                                }

                                // 返却履歴の作成
                                ReturnedLicenseHistoryFile.CreateFile(session, license);

                                // サーバに返却
                                var res = CommandUtil.DeleteRuntimeLicenseToken(license.LicenseToken, session.ServerUrl);
                                if (res.StatusCode == HttpStatusCode.NoContent)
                                {
                                    license.IsLicenseReturnCompleted = true;
                                }

                                // ライセンスを終了
                                CommandUtil.EndLicense(session, license, LicenseTokenStatusValue.Returned, true);
                            }
                        }
                    }

                    // 起動時間書き込み
                    _sw.SystemTime = DateTimeUtil.LocalNow();
                    // Storing and writing the current time right away sets a new baseline, so the
                    // same rollback does not trigger again on the next pass.
                    _sw.Overwrite();
                }

                // 起動時間書き換え
                _sw.SystemTime = DateTimeUtil.LocalNow();

                // 1時間経過したら更新
                if (waitTime >= 3600000)
                {
                    // 書き込み
                    if (_sw.Overwrite())
                    {
                        // The in-memory SystemTime is refreshed every pass, but the file is only
                        // rewritten once waitTime reaches 3600000 ms, and this line logs only when
                        // Overwrite reports success.
                        SystemLog.WriteInfo($"Update system information file. systemtime = {_sw.SystemTime}");
                    }

                    // カウンターリセット
                    waitTime = 0;
                }

                // カウントアップ
                waitTime += Const.Interval5;
                Thread.Sleep(Const.Interval5);
            }
        }
        catch (Exception ex)
        {
            // An exception ends the endless loop for good, and the watcher is not restarted here.
            SystemLog.WriteError(ex);
        }
    }

    /// <summary>
    /// Starts with SignatureFlag true, then every minute verifies the modules in a fixed order. The
    /// first failing module sets the flag false and is the only one logged in that round, since
    /// later modules are not checked. A round where all modules pass sets the flag back to true.
    /// </summary>
    public static void CheckSignature()
    {
        try
        {
            SignatureFlag = true;
            while (true)
            {
                // シグネチャチェック

                // Agent.exeチェック
                if (!PribedexDigitalSignature.DigitalSignature.Verify(ModuleName.Agent))
                {
                    SignatureFlag = false;
                    SystemLog.WriteError("Digital signature is incorrect. file=" + ModuleName.Agent);
                }
                else if (!PribedexDigitalSignature.DigitalSignature.Verify(ModuleName.Console))
                {
                    SignatureFlag = false;
                    SystemLog.WriteError("Digital signature is incorrect. file=" + ModuleName.Console);
                }
                else if (!PribedexDigitalSignature.DigitalSignature.Verify(ModuleName.Login))
                {
                    SignatureFlag = false;
                    SystemLog.WriteError("Digital signature is incorrect. file=" + ModuleName.Login);
                }
                else if (!PribedexDigitalSignature.DigitalSignature.Verify(ModuleName.Updater))
                {
                    SignatureFlag = false;
                    SystemLog.WriteError("Digital signature is incorrect. file=" + ModuleName.Updater);
                }
                else if (!PribedexDigitalSignature.DigitalSignature.Verify(ModuleName.Bs))
                {
                    SignatureFlag = false;
                    SystemLog.WriteError("Digital signature is incorrect. file=" + ModuleName.Bs);
                }
                else if (!PribedexDigitalSignature.DigitalSignature.Verify(ModuleName.Bsum32))
                {
                    SignatureFlag = false;
                    SystemLog.WriteError("Digital signature is incorrect. file=" + ModuleName.Bsum32);
                }
                else if (!PribedexDigitalSignature.DigitalSignature.Verify(ModuleName.Bsum64))
                {
                    SignatureFlag = false;
                    SystemLog.WriteError("Digital signature is incorrect. file=" + ModuleName.Bsum64);
                }
                else
                {
                    SignatureFlag = true;
                }

                // Waits 60000 ms, one minute, between rounds.
                Thread.Sleep(1000 * 60);
            }
        }
        catch (Exception ex)
        {
            // An exception stops the checks, leaving SignatureFlag at its last value.
            SystemLog.WriteError(ex);
        }
    }
}
