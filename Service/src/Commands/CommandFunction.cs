/*
 * Answers each command-line request with a response object. It checks input, reads and changes
 * stored sessions and licenses, calls the license server through AgentClient, and builds argument
 * strings for helper processes. Every public method creates its response and does its work inside
 * a try block. It records the outcome with CommandStatusAssembler and turns any exception into a
 * logged Failed status, so callers get a response instead of an exception. Sessions come from
 * SessionService finders and are changed in memory. A change is kept only after SetSession runs,
 * and UnsetSession drops the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.Versioning;
using CommonUtil;
using NorneTia;
using NorneTia.Model.File;
using NorneTia.Model.Api;
using NorneTia.Model.Command;
using NorneTia.Model.Entity;
using Service;
using Service.Sessions;
using Service.DataLogs;

namespace Service.Commands
{
    /// <summary>CLIの各リクエストから、それに対応する処理結果を返却するクラス</summary>
    [SupportedOSPlatform("windows")]
    public class CommandFunction
    {
        /// <summary>Runtimeスキャン処理</summary>
        [SupportedOSPlatform("windows")]
        public CommandResponseScanRuntime ScanRuntime(CommandRequestScanRuntime request)
        {
            // Every field the caller reads is set on this one object. Values assigned before an
            // early return, such as DeviceKey, still reach the caller along with the failing
            // status.
            var response = new CommandResponseScanRuntime();

            try
            {
                // An empty WinUser is only written to the system log. Execution goes on, and
                // getDeviceUserId still receives the empty value.
                if (request.WinUser.IsEmpty())
                {
                    SystemLog.WriteError("WinUser is empty");
                }
                // DeviceKey is filled before any process check. It is therefore present in the
                // response even when a missing Agent or Console process ends the method early.
                response.DeviceKey = Machine.getDeviceUserId(request.WinUser);

                // The Agent process is checked first and the Console process second, and each
                // missing process has its own status. When both are absent, the Agent status is
                // the one returned.
                if (ProcessUtil.Exist(ProcessName.Agent))
                {
                    response.IsActiveAgent = true;
                }
                else
                {
                    // The method returns here without checking the Console process or the version,
                    // so Version stays unset in this response.
                    response.CommandStatusAssembler(CommandStatus.PribedexNotFound);
                    return response;
                }
                if (ProcessUtil.Exist(ProcessName.Console))
                {
                    response.IsActiveConsole = true;
                }
                else
                {
                    // Reaching this line means the Agent was found, so IsActiveAgent is already
                    // true in the returned response.
                    response.CommandStatusAssembler(CommandStatus.PribedexConsoleNotFound);
                    return response;
                }
                var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version();
                response.Version = version.ToString(3);

                if (!request.RequiredVersion.IsEmpty())
                {
                    var requiredVersion = ParseUtil.StrToVersion(request.RequiredVersion);
                    if (version.CompareTo(requiredVersion) < 0)
                    {
                        response.CommandStatusAssembler(CommandStatus.PribedexCompatibilityError);
                        return response;
                    }
                }

                // Succeed is reached only after both processes were found and the version test
                // either passed or was skipped.
                response.CommandStatusAssembler(CommandStatus.Succeed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>ライセンスの入力チェック処理</summary>
        public CommandResponseValidateInput ValidateInput(CommandRequestValidateInput request)
        {
            // Only the fields whose Has flag is set are checked, in a fixed order. The first
            // failing field decides the returned status, and the fields after it are not examined.
            // A request with no flags set returns Succeed.
            var response = new CommandResponseValidateInput();

            try
            {
                if (request.HasDeveloperKey)
                {
                    // A developer key must be 1 to 50 characters long. A key of exactly 50
                    // characters passes; 51 characters or an empty string returns
                    // DeveloperKeyLimitError.
                    if (string.IsNullOrEmpty(request.DeveloperKey) || request.DeveloperKey.Length > 50)
                    {
                        response.CommandStatusAssembler(CommandStatus.DeveloperKeyLimitError);
                        return response;
                    }
                }
                if (request.HasApplicationId)
                {
                    // Null and empty are rejected before parsing, so the parser below only ever
                    // sees a non-empty string.
                    if (string.IsNullOrEmpty(request.ApplicationId))
                    {
                        response.CommandStatusAssembler(CommandStatus.ApplicationIdLimitError);
                        return response;
                    }

                    // int.Parse throws on text that is not a whole number or that lies outside the
                    // Int32 range. The inner catch maps every such failure to the same limit
                    // error. For example, "12" passes, "0" and "-3" fail the positive test, and
                    // "abc" or "99999999999" fail by exception.
                    try
                    {
                        var appId = int.Parse(request.ApplicationId);
                        if (appId <= 0)
                        {
                            response.CommandStatusAssembler(CommandStatus.ApplicationIdLimitError);
                            return response;
                        }
                    }
                    catch
                    {
                        response.CommandStatusAssembler(CommandStatus.ApplicationIdLimitError);
                        return response;
                    }
                }
                if (request.HasEmail)
                {
                    // The email must be 1 to 256 characters before the pattern test runs. An
                    // over-long address is therefore reported as a length error, not as a format
                    // error.
                    if (string.IsNullOrEmpty(request.Email) ||request.Email.Length > 256)
                    {
                        response.CommandStatusAssembler(CommandStatus.EmailAddressLimitError);
                        return response;
                    }

                    // The pattern spans the whole string and requires at least one character, an
                    // at sign, then at least one more character. "a@b" matches, while "@b" and
                    // "a@" do not.
                    if (!Regex.IsMatch(request.Email, @"\A.+@.+\z", RegexOptions.IgnoreCase))
                    {
                        response.CommandStatusAssembler(CommandStatus.EmailAddressFormatError);
                        return response;
                    }
                }
                if (request.HasPassword)
                {
                    // The password follows the same 1 to 256 character rule as the email but has
                    // no format test.
                    if (string.IsNullOrEmpty(request.Password) || request.Password.Length > 256)
                    {
                        response.CommandStatusAssembler(CommandStatus.PasswordLimitError);
                        return response;
                    }
                }
                if (request.HasProcessName)
                {
                    // Only the length of ProcessName is limited. An empty process name passes this
                    // check.
                    if (request.ProcessName.Length > 256)
                    {
                        response.CommandStatusAssembler(CommandStatus.ProcessNameLimitError);
                        return response;
                    }
                }
                if (request.HasBorrowTermDate)
                {
                    // The text must follow the exact pattern year-month-day, the letter T, hours,
                    // minutes and seconds, then a trailing Z. Any other layout, such as fractional
                    // seconds or a numeric offset, gives BorrowTermDateLimitError. The parsed
                    // value is discarded, so only the shape of the text is tested.
                    if (DateTimeOffset.TryParseExact(request.BorrowTermDate, "yyyy-MM-ddTHH:mm:ssZ", null, System.Globalization.DateTimeStyles.AssumeLocal, out _) == false)
                    {
                        response.CommandStatusAssembler(CommandStatus.BorrowTermDateLimitError);
                        return response;
                    }
                }
                if (request.HasServerUrl)
                {
                    // A server URL may be 1 to 2048 characters long. The length test runs first,
                    // so the pattern below never runs on an empty or over-long string.
                    if (string.IsNullOrEmpty(request.ServerUrl) || request.ServerUrl.Length > 2048)
                    {
                        response.CommandStatusAssembler(CommandStatus.ServerUrlLimitError);
                        return response;
                    }

                    if (!Regex.IsMatch(request.ServerUrl, @"^s?https?://[-_.!~*'()a-zA-Z0-9;/?:@&=+$,%#]+$")) 
                    {
                        response.CommandStatusAssembler(CommandStatus.ServerUrlFormatError);
                        return response;
                    }
                }

                // This line is reached only when every flagged field passed its check.
                response.CommandStatusAssembler(CommandStatus.Succeed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>Pingの送信処理</summary>
        public CommandResponsePing Ping(CommandRequestPing request)
        {
            // Confirms that the license server at ServerUrl answers.
            var response = new CommandResponsePing();

            try
            {
                // The empty-URL and malformed-URL checks only write to the log and do not stop the
                // method.
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                }
                // Without a network connection, the method returns NoNetworkConnection at once and
                // never calls the server. Callers can therefore tell a local network problem from
                // a server that does not answer.
                if (!NetworkUtil.IsInternetAvailable())
                {
                    response.CommandStatusAssembler(CommandStatus.NoNetworkConnection);
                    return response;
                }

                // status starts as InternalServerError. If the loop never stores an OK, the method
                // reports ApiConnectionError, and any status other than OK counts as a failure.
                var status = HttpStatusCode.InternalServerError;

                // The server is asked up to three times, and the loop stops at the first OK. Every
                // failed attempt, including the third, is followed by a Const.Interval1 sleep on
                // this thread. A server that never answers OK therefore costs three calls and
                // three waits.
                for (int count = 0; count < 3; count ++)
                {
                    status = AgentClient.Ping(request.ServerUrl).StatusCode;

                    if (status == HttpStatusCode.OK)
                        break;

                    // WebThreadがOKを返すまで少し待つ。
                    Thread.Sleep(Const.Interval1);
                }

                // Only the status of the last attempt is examined, so an OK on any try gives
                // Succeed.
                if (status == HttpStatusCode.OK)
                {
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.ApiConnectionError);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>認証の送信処理</summary>
        public CommandResponseAuthentication Authentication(CommandRequestAuthentication request)
        {
            // Reuses a stored session when one exists and its token refresh works; otherwise it
            // performs a full sign-in. Either way, a Succeed response carries the session.
            var response = new CommandResponseAuthentication();

            try
            {
                // These input checks only write to the system log. Empty or malformed values still
                // go on to the lookup and sign-in below.
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                }
                if (request.Email.IsEmpty())
                {
                    SystemLog.WriteError("Email is empty");
                }
                if (!request.Email.IsValidEmail())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed email string. Email = " + request.Email);
                }
                if (request.Password.IsEmpty())
                {
                    SystemLog.WriteError("Password is empty");
                }
                if (request.DeviceKey.IsEmpty())
                {
                    SystemLog.WriteError("DeviceKey is empty");
                }

                // accessTokenを更新して、既にある場合は、セッションを返す
                var sessionByMail = SessionService.FindSessionByServerUrlAndEmailAndDeviceKey(request.ServerUrl, request.Email, request.DeviceKey);
                // A found session whose refresh fails is not returned. Control falls through to a
                // fresh sign-in with the same email, password, server and device key.
                if (sessionByMail != null && CommandUtil.RefreshAccessToken(sessionByMail))
                {
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                    response.Session = sessionByMail;
                    return response;
                }

                // 認証処理をして、成功した場合セッションを返す
                var commandStatus = CommandUtil.Authentication(request.Email, request.Password, request.ServerUrl, request.DeviceKey, out var session);
                // CommandUtil.Authentication returns a status and hands back the session through
                // an out parameter. A Succeed status with no session is turned into Failed, so
                // callers never get a successful response without a session.
                if (commandStatus == CommandStatus.Succeed)
                {
                    if (session == null)
                    {
                        SystemLog.WriteError("Session is null");
                        response.CommandStatusAssembler(CommandStatus.Failed);
                        return response;
                    }

                    response.CommandStatusAssembler(commandStatus);
                    response.Session = session;
                    return response;
                }
                // Any status other than Succeed from the sign-in is passed to the caller
                // unchanged, with no session attached.
                response.CommandStatusAssembler(commandStatus);
                return response;
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>認証ブラウザ 起動設定取得処理</summary>
        public CommandResponseGetAuthNFormSetting GetAuthNFormSetting(CommandRequestGetAuthNFormSetting request)
        {
            // Prepares the login helper in sign-in-only mode but does not start it. The response
            // carries the process name, a fresh key and the argument string; nothing is launched
            // here.
            var response = new CommandResponseGetAuthNFormSetting();

            try
            {
                // The checks below only log. Every value is still passed to the helper as given.
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                }
                if (request.AuthenticationUrl.IsEmpty())
                {
                    SystemLog.WriteError("AuthenticationUrl is empty");
                }
                if (!request.AuthenticationUrl.IsValidUri())
                {
                    SystemLog.WriteError("AuthenticationUrl is not a well-formed URI string. AuthenticationUrl = " + request.AuthenticationUrl);

                }
                if (request.FirebaseApiKey.IsEmpty())
                {
                    SystemLog.WriteError("FirebaseApiKey is empty");
                }
                if (request.Title.IsEmpty())
                {
                    SystemLog.WriteError("Title is empty");
                }
                if (request.DeviceKey.IsEmpty())
                {
                    SystemLog.WriteError("DeviceKey is empty");
                }

                var process = ModuleName.Login;
                // A new GUID is created on every call. It is returned in Key and also passed to
                // the helper after -k, so the caller and the helper hold the same value for this
                // request.
                var key = Guid.NewGuid().ToString();

                var tmp = new List<string>();
                // --oldStyle is a bare flag with no value and is placed first. Every other option
                // below is followed by its value, wrapped by ToSafeArgumentText.
                if (request.OldStyle)
                {
                    tmp.Add("--oldStyle");
                }
                tmp.Add("-k");
                tmp.Add(ToSafeArgumentText(key));

                // -a names the mode. This method always passes AuthN, while
                // GetAuthNAndAuthZFormSetting passes AuthNAndAuthZ together with extra application
                // options.
                tmp.Add("-a");
                tmp.Add(ToSafeArgumentText(AuthType.AuthN.ToString()));
                tmp.Add("-t");
                // Title, ServerUrl, AuthenticationUrl, FirebaseApiKey and DeviceKey are always
                // added, even when the checks above logged them as empty. A null value makes
                // ToSafeArgumentText throw, and the catch then reports Failed.
                tmp.Add(ToSafeArgumentText(request.Title));
                tmp.Add("-s");
                tmp.Add(ToSafeArgumentText(request.ServerUrl));
                tmp.Add("-d");
                tmp.Add(ToSafeArgumentText(request.AuthenticationUrl));
                tmp.Add("-f");
                tmp.Add(ToSafeArgumentText(request.FirebaseApiKey));
                tmp.Add("--deviceKey");
                tmp.Add(ToSafeArgumentText(request.DeviceKey));
                if (!request.Copyright.IsEmpty())
                {
                    tmp.Add("--copyright");
                    tmp.Add(ToSafeArgumentText(request.Copyright));
                }

                // ToArgument joins the parts with single spaces. The result begins with -k and the
                // quoted key (or with --oldStyle when requested) and ends with a space after the
                // last quoted value.
                var args = ToArgument(tmp.ToArray());

                response.CommandStatusAssembler(CommandStatus.Succeed);
                response.Key = key;
                response.Process = process;
                response.Args = args;
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>認証解除の送信処理</summary>
        public CommandResponseDeauthentication Deauthentication(CommandRequestDeauthentication request)
        {
            // Signs out of one server. For each stored session with that ServerUrl, a sign-in
            // session first returns its authorized licenses to the server. Every other session
            // type is removed outright.
            var response = new CommandResponseDeauthentication();

            try
            {
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                }

                // The session list is taken once before the loop. Sessions are removed or
                // rewritten while the loop walks over that list.
                foreach (var tempSession in SessionService.FindSessionsByServerUrl(request.ServerUrl))
                {
                    // The type is compared ignoring case, so "auth" and "Auth" both take the
                    // license-return path.
                    if (tempSession.Type.CompareNoCase(SessionType.Auth))
                    {
                        // successReturn turns false as soon as one authorized license cannot be
                        // returned. The session is removed only when every authorized license came
                        // back.
                        bool successReturn = true;

                        foreach (var license in tempSession.Licenses)
                        {
                            // A license that is not authorized is skipped and has no effect on
                            // successReturn.
                            if (!license.IsAuthorized)
                                continue;

                            // ライセンスを戻すローカル履歴ファイルを作る
                            ReturnedLicenseHistoryFile.CreateFile(tempSession, license);
                            // Only 204 NoContent counts as a completed return. Any other status,
                            // including 200, leaves the license as it is and marks the session as
                            // not fully returned. The history file above is written before this
                            // call, so it exists even when the return fails.
                            if (AgentClient.DeleteRuntimeLicenseToken(license.LicenseToken, tempSession.ServerUrl).StatusCode == HttpStatusCode.NoContent)
                            {
                                // ライセンスを戻す履歴を残すために、品目レベルで処理完了フラグを立てる
                                license.IsLicenseReturnCompleted = true;
                                // EndLicense receives Returned as the reason and false as its last
                                // argument. Deauthorization and DeauthorizationApplication pass
                                // true instead.
                                CommandUtil.EndLicense(tempSession, license, LicenseTokenStatusValue.Returned, false);
                            }
                            else 
                            {
                                successReturn = false;
                            }
                        }

                        // For example, a session whose only authorized license returned with 204
                        // is removed, and so is a sign-in session with no authorized licenses at
                        // all.
                        if (successReturn)
                        {
                            SessionService.UnsetSession(tempSession);
                        }
                        else
                        {
                            // When some return failed, the session is written back instead of
                            // removed. This keeps the IsLicenseReturnCompleted flags set for the
                            // licenses that did return.
                            SessionService.SetSession(tempSession);
                        }
                    }
                    else
                    {
                        // Non-sign-in sessions for this server are removed without any server
                        // call.
                        SessionService.UnsetSession(tempSession);
                    }
                }
                // The result comes from a fresh query, not from the loop: Succeed only when no
                // session for this ServerUrl is left. For example, a sign-in session with two
                // authorized licenses, one returned with 204 and one refused, stays stored, and
                // the response is Failed.
                if (SessionService.FindSessionsByServerUrl(request.ServerUrl).Count == 0)
                {
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>アクセストークン取得</summary>
        public CommandResponseGetAccessToken GetAccessToken(CommandRequestGetAccessToken request)
        {
            // Refreshes the access token of the session with the given SessionId and returns that
            // session. An unknown id gives AccountNotFound, and a failed refresh gives Failed
            // without a session.
            var response = new CommandResponseGetAccessToken();

            try
            {
                if (request.SessionId.IsEmpty())
                {
                    SystemLog.WriteError("SessionId is empty");
                }

                // An empty SessionId is only logged and still used for the lookup. A failed lookup
                // is reported as AccountNotFound, not as an input error.
                var session = SessionService.FindSessionBySessionId(request.SessionId);

                if (session == null)
                {
                    response.CommandStatusAssembler(CommandStatus.AccountNotFound);
                    return response;
                }

                // RefreshAccessToken works on the found session object, and that same object is
                // placed in the response on success.
                if (CommandUtil.RefreshAccessToken(session))
                {
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                    response.Session = session;
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                }

            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>認可の送信処理</summary>
        public CommandResponseAuthorization Authorization(CommandRequestAuthorization request)
        {
            // Obtains a license for one application under a signed-in session found by SessionId.
            // ServerUrl, the developer key and the other request fields go to
            // CommandUtil.Authorization as sent.
            var response = new CommandResponseAuthorization();

            try
            {
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                }
                if (request.SessionId.IsEmpty())
                {
                    SystemLog.WriteError("SessionId is empty");
                }
                if (request.DeveloperKey.IsEmpty())
                {
                    SystemLog.WriteError("DeveloperKey is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }
                if (request.DeviceKey.IsEmpty())
                {
                    SystemLog.WriteError("DeviceKey is empty");
                }

                var session = SessionService.FindSessionBySessionId(request.SessionId);

                if (session == null)
                {
                    // A missing session stops the method with AccountNotFound before any server
                    // work.
                    response.CommandStatusAssembler(CommandStatus.AccountNotFound);
                    return response;
                }

                // licenseIndex is the position of the granted license in session.Licenses, so a
                // caller reads session.Licenses[LicenseIndex] from the response. The true argument
                // is also passed by AuthNAndAuthZ, while Reauthorization passes false.
                var commandStatus = CommandUtil.Authorization(session, request.ApplicationId, request.DeveloperKey, request.LicenseType, request.ServerUrl, request.AutoLogoutOnExit, request.ProcessName, request.DeviceKey, true, out var licenseIndex);
                if (commandStatus == CommandStatus.Succeed)
                {
                    response.CommandStatusAssembler(commandStatus);
                    response.Session = session;
                    response.LicenseIndex = licenseIndex;

                    // The balloon appears only after a successful authorization.
                    CommandUtil.ShowBalloon(request.DeveloperKey, request.ApplicationId);
                }
                else 
                {
                    // A failure is written to the failure log with the session's user id and the
                    // application id before its status is returned.
                    LogManager.WriteFailureLog(commandStatus, request.ServerUrl, session.User.UserId, request.ApplicationId);
                    response.CommandStatusAssembler(commandStatus);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>ライセンス認可解除の送信処理</summary>
        public CommandResponseDeauthorization Deauthorization(CommandRequestDeauthorization request)
        {
            // Gives one license back to the server, located by its token. The session and the
            // license's index come from a single lookup, so the index always refers to that
            // session's Licenses list.
            var response = new CommandResponseDeauthorization();

            try
            {
                if (request.LicenseToken.IsEmpty())
                {
                    SystemLog.WriteError("LicenseToken is empty");
                }

                var session = SessionService.FindSessionByLicenseToken(request.LicenseToken, out var licenseIndex);
                if (session == null)
                {
                    // A token held by no stored session gives LicenseNotFound without any server
                    // call.
                    response.CommandStatusAssembler(CommandStatus.LicenseNotFound);
                    return response;
                }

                var license = session.Licenses[licenseIndex];

                // 返却処理
                if (!license.IsAuthorized)
                {
                    var getResponse = AgentClient.GetRuntimeLicenseToken(license.LicenseToken, session.ServerUrl);
                    if (getResponse.StatusCode == HttpStatusCode.OK)
                    {
                        if (getResponse.Body?.IsAvailable == false)
                        {
                            response.CommandStatusAssembler(CommandStatus.Succeed);
                        }
                    }
                }
                // The history file is written before the DELETE call, so a local record of the
                // return exists even if the server refuses it. Only 204 NoContent marks the
                // license complete and ends it with Returned. Any other status gives Failed and
                // leaves the license in the session.
                ReturnedLicenseHistoryFile.CreateFile(session, license);
                if (AgentClient.DeleteRuntimeLicenseToken(license.LicenseToken, session.ServerUrl).StatusCode == HttpStatusCode.NoContent)
                {
                    license.IsLicenseReturnCompleted = true;
                    CommandUtil.EndLicense(session, license, LicenseTokenStatusValue.Returned, true);
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>アプリケーション認可解除の送信処理</summary>
        public CommandResponseDeauthorizationApplication DeauthorizationApplication(CommandRequestDeauthorizationApplication request)
        {
            // Stops one application on a license, and returns the license itself only when no
            // other application of it is still in use. An unknown token gives LicenseNotFound.
            var response = new CommandResponseDeauthorizationApplication();

            try
            {
                if (request.LicenseToken.IsEmpty())
                {
                    SystemLog.WriteError("LicenseToken is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }

                var session = SessionService.FindSessionByLicenseToken(request.LicenseToken, out var licenseIndex);
                if (session == null)
                {
                    response.CommandStatusAssembler(CommandStatus.LicenseNotFound);

                    return response;
                }

                var license = session.Licenses[licenseIndex];
                // ApplicationId is matched with ==, an exact, case-sensitive string comparison. No
                // match gives Failed.
                var app = license.Applications.Find(a => a.ApplicationId == request.ApplicationId);
                if (app == null)
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                    return response;
                }

                if (app.IsUsing)
                {
                    // EndApplication runs only for an application marked as in use. An idle
                    // application goes straight to the check below.
                    CommandUtil.EndApplication(session, license, app, true);
                }

                // If any other application of the same license is still in use, the license stays
                // and the method answers Succeed without calling the server. For example, with
                // applications A and B both in use, ending A keeps the license, and a later
                // request for B returns it.
                if (license.Applications.Exists(a => a.IsUsing) == false)
                {
                    if (!license.IsAuthorized)
                    {
                        var getResponse = AgentClient.GetRuntimeLicenseToken(license.LicenseToken, session.ServerUrl);
                        if (getResponse.StatusCode == HttpStatusCode.OK)
                        {
                            if (getResponse.Body?.IsAvailable == false)
                            {
                                response.CommandStatusAssembler(CommandStatus.Succeed);
                            }
                        }
                    }

                    // 返却可能ライセンスに対して返却を実施する | 返却を実施して返却できなかった場合はエラーとする
                    ReturnedLicenseHistoryFile.CreateFile(session, license);
                    // Only 204 NoContent completes the return and ends the license with Returned.
                    // Any other status gives Failed, and the history file written just above
                    // remains.
                    if (AgentClient.DeleteRuntimeLicenseToken(license.LicenseToken, session.ServerUrl).StatusCode == HttpStatusCode.NoContent)
                    {
                        license.IsLicenseReturnCompleted = true;
                        CommandUtil.EndLicense(session, license, LicenseTokenStatusValue.Returned, true);
                        response.CommandStatusAssembler(CommandStatus.Succeed);
                    }
                    else
                    {
                        response.CommandStatusAssembler(CommandStatus.Failed);
                    }
                }
                else
                {
                    // Succeed here means only that the application was stopped; the license is
                    // still held.
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>再認可の送信処理</summary>
        public CommandResponseReauthorization Reauthorization(CommandRequestReauthorization request)
        {
            // Starts an application again on a license the session store already holds for this
            // developer key and application id, without a new sign-in. The first license whose
            // type has a matching branch, and that is not skipped, decides the answer and ends the
            // loop.
            var response = new CommandResponseReauthorization();

            try
            {
                if (request.DeveloperKey.IsEmpty())
                {
                    SystemLog.WriteError("DeveloperKey is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }

                // 認可可能なライセンスがあるか
                foreach (var license in SessionService.FindLicenseByDeveloperKeyAndApplicationId(request.DeveloperKey, request.ApplicationId))
                {
                    // Network licenses have two paths. An authorized one only starts the
                    // application locally. An unauthorized one is authorized again through the
                    // server, using the session's own ServerUrl and DeviceKey.
                    if (license.LicenseTokenType.CompareNoCase(TokenType.Network))
                    {
                        if (license.IsAuthorized)
                        {
                            // 認可済みネットワーク
                            var session = SessionService.FindSessionByLicenseToken(license.LicenseToken, out var licenseIndex);
                            // A missing session or application throws. The catch at the end only
                            // logs, and the method then returns AccountNotFound.
                            if (session == null)
                            {
                                throw new Exception("Network authorized session not found.");
                            }

                            // The application is looked up in the session's copy of the license at
                            // licenseIndex and matched with == on the id.
                            var app = session.Licenses[licenseIndex].Applications.Find(x => x.ApplicationId == request.ApplicationId);
                            if (app == null)
                            {
                                throw new Exception("Application not found. ApplicationId: " + request.ApplicationId);
                            }

                            // StartApplication receives the request's AutoLogoutOnExit and
                            // ProcessName, and CreateSessionTask then runs for the session. The
                            // Borrow, Standalone and Trial branches repeat these same steps.
                            CommandUtil.StartApplication(session, session.Licenses[licenseIndex], app, request.AutoLogoutOnExit, request.ProcessName, true);

                            response.Session = session;
                            response.LicenseIndex = licenseIndex;
                            response.CommandStatusAssembler(CommandStatus.Succeed);

                            CommandUtil.ShowBalloon(request.DeveloperKey, request.ApplicationId);

                            SessionService.CreateSessionTask(session);

                            return response;
                        }
                        else
                        {
                            // 未認可ネットワーク
                            var session = SessionService.FindSessionByLicenseToken(license.LicenseToken, out var licenseIndex);
                            if (session == null)
                            {
                                throw new Exception("Network not authorized session not found.");
                            }

                            // The server and device key come from the stored session rather than
                            // the request, and the license type is fixed to Network. Unlike the
                            // authorized path, no StartApplication or CreateSessionTask call
                            // follows here.
                            var commandStatusAuth = CommandUtil.Authorization(session, request.ApplicationId, request.DeveloperKey, TokenType.Network, session.ServerUrl, request.AutoLogoutOnExit, request.ProcessName, session.DeviceKey, false, out var authLicenseIndex);
                            if (commandStatusAuth == CommandStatus.Succeed)
                            {
                                response.CommandStatusAssembler(commandStatusAuth);
                                response.Session = session;
                                response.LicenseIndex = authLicenseIndex;

                                CommandUtil.ShowBalloon(request.DeveloperKey, request.ApplicationId);

                                return response;
                            }
                            else
                            {
                                // A failed authorization is logged and its status returned at
                                // once; the remaining licenses in the list are not tried.
                                LogManager.WriteFailureLog(commandStatusAuth, session.ServerUrl, session.User.UserId, request.ApplicationId);
                                response.CommandStatusAssembler(commandStatusAuth);

                                return response;
                            }
                        }
                    }
                    else if (license.LicenseTokenType.CompareNoCase(TokenType.Borrow))
                    {
                        // 借用ライセンスは再認可しない仕様
                        if (!license.IsAuthorized)
                            continue;

                        // Borrow, Standalone and Trial licenses are resumed only when already
                        // authorized. An unauthorized one is skipped with continue, so the loop
                        // can try the next license.
                        var session = SessionService.FindSessionByLicenseToken(license.LicenseToken, out var licenseIndex);
                        if (session == null)
                        {
                            throw new Exception("Borrow authorized session not found.");
                        }

                        var app = session.Licenses[licenseIndex].Applications.Find(x => x.ApplicationId == request.ApplicationId);
                        if (app == null)
                        {
                            throw new Exception("Application not found. ApplicationId: " + request.ApplicationId);
                        }

                        // This call, the response fields and CreateSessionTask are the same as in
                        // the authorized Network branch.
                        CommandUtil.StartApplication(session, session.Licenses[licenseIndex], app, request.AutoLogoutOnExit, request.ProcessName, true);

                        response.Session = session;
                        response.LicenseIndex = licenseIndex;
                        response.CommandStatusAssembler(CommandStatus.Succeed);

                        CommandUtil.ShowBalloon(request.DeveloperKey, request.ApplicationId);

                        SessionService.CreateSessionTask(session);

                        return response;
                    }
                    else if (license.LicenseTokenType.CompareNoCase(TokenType.Standalone))
                    {
                        // スタンドアローンライセンスは再認可しない仕様
                        if (!license.IsAuthorized)
                            continue;

                        var session = SessionService.FindSessionByLicenseToken(license.LicenseToken, out var licenseIndex);
                        if (session == null)
                        {
                            throw new Exception("Borrow not authorized session not found.");
                        }

                        var app = session.Licenses[licenseIndex].Applications.Find(x => x.ApplicationId == request.ApplicationId);
                        if (app == null)
                        {
                            throw new Exception("Application not found. ApplicationId: " + request.ApplicationId);
                        }

                        CommandUtil.StartApplication(session, session.Licenses[licenseIndex], app, request.AutoLogoutOnExit, request.ProcessName, true);

                        response.Session = session;
                        response.LicenseIndex = licenseIndex;
                        response.CommandStatusAssembler(CommandStatus.Succeed);

                        CommandUtil.ShowBalloon(request.DeveloperKey, request.ApplicationId);

                        SessionService.CreateSessionTask(session);

                        return response;
                    }
                    else if (license.LicenseTokenType.CompareNoCase(TokenType.Trial))
                    {
                        // トライアルライセンスは再認可しない仕様だが、起動周りの制御として残している
                        if (!license.IsAuthorized)
                            continue;

                        var session = SessionService.FindSessionByLicenseToken(license.LicenseToken, out var licenseIndex);
                        if (session == null)
                        {
                            throw new Exception("Trial authorized session not found.");
                        }

                        var app = session.Licenses[licenseIndex].Applications.Find(x => x.ApplicationId == request.ApplicationId);
                        if (app == null)
                        {
                            throw new Exception("Application not found. ApplicationId: " + request.ApplicationId);
                        }

                        CommandUtil.StartApplication(session, session.Licenses[licenseIndex], app, request.AutoLogoutOnExit, request.ProcessName, true);

                        response.Session = session;
                        response.LicenseIndex = licenseIndex;
                        response.CommandStatusAssembler(CommandStatus.Succeed);

                        CommandUtil.ShowBalloon(request.DeveloperKey, request.ApplicationId);

                        SessionService.CreateSessionTask(session);

                        return response;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception from any branch is only logged. Control falls out of the try, and
                // the method returns AccountNotFound, the same status as when no license matched.
                SystemLog.WriteError(e);
            }

            // This line is reached when the list is empty, when every license was skipped, when no
            // type branch matched, or after an exception.
            response.CommandStatusAssembler(CommandStatus.AccountNotFound);
            return response;
        }

        /// <summary>認証認可の送信処理未認可時の認可処理</summary>
        public CommandResponseAuthNAndAuthZ AuthNAndAuthZ(CommandRequestAuthNAndAuthZ request)
        {
            // Combines sign-in and authorization. An existing session for the server, email and
            // device key is used as it is; only when none is stored does a full sign-in run first.
            var response = new CommandResponseAuthNAndAuthZ();

            try
            {
                // As elsewhere, these input checks only log and never end the method.
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                }
                if (request.Email.IsEmpty())
                {
                    SystemLog.WriteError("Email is empty");
                }
                if (!request.Email.IsValidEmail())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed email string. Email = " + request.Email);
                }
                if (request.Password.IsEmpty())
                {
                    SystemLog.WriteError("Password is empty");
                }
                if (request.DeveloperKey.IsEmpty())
                {
                    SystemLog.WriteError("DeveloperKey is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }
                if (request.DeviceKey.IsEmpty())
                {
                    SystemLog.WriteError("DeviceKey is empty");
                }

                // 認証済みでなければ認証処理を行い認可処理に続く。
                // ServerUrlとメールアドレス(Emailはbrite.exeで調整済み)とデバイスキーから対象のセッションを探す。
                var session = SessionService.FindSessionByServerUrlAndEmailAndDeviceKey(request.ServerUrl, request.Email, request.DeviceKey);
                // A found session is used without a token refresh, unlike in Authentication, and
                // goes straight to authorization.
                if (session == null)
                {
                    // On sign-in, the out parameter replaces the null session. A status other than
                    // Succeed is returned as is.
                    var commandStatus = CommandUtil.Authentication(request.Email, request.Password, request.ServerUrl, request.DeviceKey, out session);
                    if (commandStatus != CommandStatus.Succeed)
                    {
                        response.CommandStatusAssembler(commandStatus);
                        return response;
                    }

                    // A Succeed sign-in that produced no session becomes Failed, so the
                    // authorization below never receives a null session.
                    if (session == null)
                    {
                        SystemLog.WriteError("Session is empty and failed authentication");
                        response.CommandStatusAssembler(CommandStatus.Failed);
                        return response;
                    }
                }

                // From here on, session is never null. The license index, the status handling and
                // the failure log match those in Authorization.
                var commandStatus2 = CommandUtil.Authorization(session, request.ApplicationId, request.DeveloperKey, request.LicenseType, request.ServerUrl, request.AutoLogoutOnExit, request.ProcessName, request.DeviceKey, true, out var licenseIndex);
                if (commandStatus2 == CommandStatus.Succeed)
                {
                    response.CommandStatusAssembler(commandStatus2);
                    response.Session = session;
                    response.LicenseIndex = licenseIndex;
                }
                else
                {
                    LogManager.WriteFailureLog(commandStatus2, request.ServerUrl, session.User.UserId, request.ApplicationId);
                    response.CommandStatusAssembler(commandStatus2);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>認証認可ブラウザ 起動設定取得処理</summary>
        public CommandResponseGetAuthNAndAuthZFormSetting GetAuthNAndAuthZFormSetting(CommandRequestGetAuthNAndAuthZFormSetting request)
        {
            // Uses the same argument-building steps as GetAuthNFormSetting, but with the
            // AuthNAndAuthZ mode and extra application options, so one helper run covers both
            // sign-in and authorization.
            var response = new CommandResponseGetAuthNAndAuthZFormSetting();

            try
            {
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                }
                if (request.AuthenticationUrl.IsEmpty())
                {
                    SystemLog.WriteError("AuthenticationUrl is empty");
                }
                if (!request.AuthenticationUrl.IsValidUri())
                {
                    SystemLog.WriteError("AuthenticationUrl is not a well-formed URI string. AuthenticationUrl = " + request.AuthenticationUrl);

                }
                if (request.FirebaseApiKey.IsEmpty())
                {
                    SystemLog.WriteError("FirebaseApiKey is empty");
                }
                if (request.DeveloperKey.IsEmpty())
                {
                    SystemLog.WriteError("DeveloperKey is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }
                if (request.DeviceKey.IsEmpty())
                {
                    SystemLog.WriteError("DeviceKey is empty");
                }

                var process = ModuleName.Login;
                // The key is a fresh GUID. It is both returned in Key and passed after -k, exactly
                // as in GetAuthNFormSetting.
                var key = Guid.NewGuid().ToString();
                
                var tmp = new List<string>();
                if (request.OldStyle)
                {
                    tmp.Add("--oldStyle");
                }
                tmp.Add("-k");
                tmp.Add(ToSafeArgumentText(key));

                tmp.Add("-a");
                tmp.Add(ToSafeArgumentText(AuthType.AuthNAndAuthZ.ToString()));
                tmp.Add("-t");
                tmp.Add(ToSafeArgumentText(request.Title));
                tmp.Add("-s");
                tmp.Add(ToSafeArgumentText(request.ServerUrl));
                tmp.Add("-d");
                tmp.Add(ToSafeArgumentText(request.AuthenticationUrl));
                tmp.Add("-f");
                tmp.Add(ToSafeArgumentText(request.FirebaseApiKey));
                // The application id and the developer key are always passed, each quoted, even
                // when logged as empty above.
                tmp.Add("--applicationId");
                tmp.Add(ToSafeArgumentText(request.ApplicationId));
                tmp.Add("--developerKey");
                tmp.Add(ToSafeArgumentText(request.DeveloperKey));
                // --autoLogoutOnExit is a bare flag, present only when requested. ProcessName,
                // DeviceKey and TrialFilePath are always passed with quoted values, and a null one
                // makes ToSafeArgumentText throw, which ends in Failed.
                if (request.AutoLogoutOnExit)
                {
                    tmp.Add("--autoLogoutOnExit");
                }
                tmp.Add("--processName");
                tmp.Add(ToSafeArgumentText(request.ProcessName));
                tmp.Add("--deviceKey");
                tmp.Add(ToSafeArgumentText(request.DeviceKey));
                tmp.Add("--trialFilePath");
                tmp.Add(ToSafeArgumentText(request.TrialFilePath));
                if (!request.Copyright.IsEmpty())
                {
                    tmp.Add("--copyright");
                    tmp.Add(ToSafeArgumentText(request.Copyright));
                }

                var args = ToArgument(tmp.ToArray());

                response.Key = key;
                response.Process = process;
                response.Args = args;

                response.CommandStatusAssembler(CommandStatus.Succeed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>ライセンスファイルのエクスポート</summary>
        public CommandResponseExportSeedFile ExportSeedFile(CommandRequestExportSeedFile request)
        {
            // Builds the seed content. The request's application id, developer key, license type,
            // email, password, metadata, device key and token end time are serialized to JSON and
            // returned in Content.
            var response = new CommandResponseExportSeedFile();

            try
            {
                if (request.Email.IsEmpty())
                {
                    SystemLog.WriteError("Email is empty");
                }
                if (!request.Email.IsValidEmail())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed email string. Email = " + request.Email);
                }
                if (request.Password.IsEmpty())
                {
                    SystemLog.WriteError("Password is empty");
                }
                if (request.DeveloperKey.IsEmpty())
                {
                    SystemLog.WriteError("DeveloperKey is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }
                if (request.DeviceKey.IsEmpty())
                {
                    SystemLog.WriteError("DeviceKey is empty");
                }

                // The password is copied from the request into the serialized object unchanged, so
                // the returned Content includes it. TokenEndAt is turned into text with
                // ParseUtil.DateTimeToStr before serialization.
                var seedFile = new Seed
                {
                    ApplicationId = request.ApplicationId,
                    DeveloperKey = request.DeveloperKey,
                    LicenseType = request.LicenseType,
                    Email = request.Email,
                    Password = request.Password,
                    Metadata = request.Metadata,
                    DeviceKey = request.DeviceKey,
                    TokenEndAt = ParseUtil.DateTimeToStr(request.TokenEndAt),
                };

                var json = ParseUtil.ObjectToJson(seedFile);
                // A null or empty serialization result is turned into an exception. The catch
                // reports it as Failed, with no Content set.
                if (string.IsNullOrEmpty(json))
                {
                    throw new Exception("Failed to serialize Seed object to JSON.");
                }

                response.Content = json;
                response.CommandStatusAssembler(CommandStatus.Succeed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>ライセンスファイルのインポート</summary>
        public CommandResponseImportActivationFile ImportActivationFile(CommandRequestImportActivationFile request)
        {
            // Imports an activation file for this device. The JSON in Content is parsed, checked
            // against the request, merged into a stored or new session, started for the requested
            // application, and its token is recorded as imported. Super-key activations and all
            // other types follow separate check and merge rules.
            var response = new CommandResponseImportActivationFile();

            try
            {
                if (request.Content.IsEmpty())
                {
                    SystemLog.WriteError("Content is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }
                if (request.DeviceKey.IsEmpty())
                {
                    SystemLog.WriteError("DeviceKey is empty");
                }

                // A null parse result throws and is reported as Failed.
                var activation = ParseUtil.JsonToObject<Activation>(request.Content);
                if (activation == null)
                {
                    throw new Exception("Failed to parse Activation from content.");
                }

                // session is assigned on every path that reaches StartLicense below. Paths that
                // leave it unassigned return early.
                Session? session;

                // A super-key activation is checked against the application id, the developer key
                // and the license end time instead of DeviceKey. It also skips the imported-token
                // check that the other branch applies.
                if (activation.Type.CompareNoCase(SessionType.SuperKey))
                {
                    var activationApps = activation.License.Applications.Find(a => a.ApplicationId.Equals(request.ApplicationId));
                    if (activationApps == null)
                    {
                        SystemLog.WriteError("ApplicationId error");
                        response.CommandStatusAssembler(CommandStatus.Failed);
                        return response;
                    }
                      
                    // An empty request developer key is rejected before Equals runs. The
                    // comparison is exact and case-sensitive.
                    if (string.IsNullOrEmpty(request.DeveloperKey) || !activationApps.DeveloperKey.Equals(request.DeveloperKey))
                    {
                        SystemLog.WriteError("DeveloperKey error");
                        response.CommandStatusAssembler(CommandStatus.Failed);
                        return response;
                    }
                    // The license must end strictly after the current UTC time; an end equal to
                    // now counts as expired.
                    if (DateTimeUtil.LessEqual(activation.License.LicenseEndAt, DateTimeUtil.UtcNow()))
                    {
                        SystemLog.WriteError("LicenseEndAt error");
                        response.CommandStatusAssembler(CommandStatus.Failed);
                        return response;
                    }

                    // A single session is looked up by type. A new one is created with an empty
                    // ServerUrl and no user. An existing one gets the license appended with Add,
                    // without matching or replacing any stored license, unlike the other branch.
                    session = SessionService.FindSessionBySessionType(activation.Type);
                    if (session == null)
                    {
                        // The "N" format writes the GUID as 32 hex digits without hyphens. That
                        // text becomes both the SessionId and the file name, with .txt appended,
                        // under the session directory.
                        var sessionId = Guid.NewGuid().ToString("N");
                        var filePath = Path.Combine(PribedexDirectory.Session, sessionId + ".txt");

                        session = new Session
                        {
                            TemporaryKey = request.TemporaryKey,
                            SessionId = sessionId,
                            FilePath = filePath,
                            ServerUrl = string.Empty,
                            DeviceKey = request.DeviceKey,
                            Type = SessionType.SuperKey,
                            Licenses = new List<PribedexLicense>(),
                        };
                        session.Licenses.Add(activation.License);
                    }
                    else
                    {
                        session.TemporaryKey = request.TemporaryKey;
                        session.Licenses.Add(activation.License);
                    }
                }
                else
                {
                    // Other activation types must carry this device's key exactly. A file made for
                    // another device fails here, before any server call.
                    if (!activation.DeviceKey.Equals(request.DeviceKey))
                    {
                        SystemLog.WriteError("DeviceKey error");
                        response.CommandStatusAssembler(CommandStatus.Failed);
                        return response;
                    }
                    if (activation.License.Applications.Find(a => a.ApplicationId.Equals(request.ApplicationId)) == null)
                    {
                        SystemLog.WriteError("ApplicationId error");
                        response.CommandStatusAssembler(CommandStatus.Failed);
                        return response;
                    }
                    // A token recorded by a previous import gives UsedActivationFile. The token is
                    // written to the registry only at the very end of a successful import.
                    if (SessionRegistry.ExistImported(activation.License.LicenseToken))
                    {
                        SystemLog.WriteError("Imported");
                        response.CommandStatusAssembler(CommandStatus.UsedActivationFile);
                        return response;
                    }

                    if (activation.License.IsTrial)
                    {
                        // For a trial license, this call returns a status and the end time that
                        // actually applies. If that end time differs, LicenseEndAt is replaced,
                        // and BorrowEndAt is pulled back to it when it lay later. For example, an
                        // end cut from day 30 to day 20 turns a borrow end on day 25 into day 20,
                        // while a borrow end on day 15 stays.
                        var (status, actuallyEndAt) = CommandUtil.CheckUsedTrialAndChangeLicenseEndAt(activation.License.Applications[0].DeveloperKey, activation.License.ApplicationSetId, activation.License.LicenseEndAt, true);
                        if (DateTimeUtil.NotEquals(activation.License.LicenseEndAt, actuallyEndAt))
                        {
                            activation.License.LicenseEndAt = actuallyEndAt;

                            if (DateTimeUtil.LessThan(actuallyEndAt, activation.License.BorrowEndAt))
                            {
                                activation.License.BorrowEndAt = actuallyEndAt;
                            }
                        }
                        if (status != CommandStatus.Succeed)
                        {
                            // A non-Succeed trial status ends the import with that status, after a
                            // history file is written. When the network is up and the server
                            // accepts the DELETE with 204, nothing is stored locally.
                            ReturnedLicenseHistoryFile.CreateFile(activation.Type, activation.License.LicenseTokenType, activation.License.LicenseToken, activation.License.LicenseName);
                            // The && stops before the DELETE call when no network is available, so
                            // an offline import always takes the store-and-return path below.
                            if (NetworkUtil.IsInternetAvailable() && AgentClient.DeleteRuntimeLicenseToken(activation.License.LicenseToken, activation.ServerUrl).StatusCode == HttpStatusCode.NoContent)
                            {
                                response.CommandStatusAssembler(status);
                                return response;
                            }

                            // On the store-and-return path, the license is still placed in the
                            // user's session and saved. StartLicense, StartApplication and the
                            // imported-token record are all skipped.
                            session = SessionService.FindSessionByServerUrlAndUserId(activation.ServerUrl, activation.User.UserId);
                            if (session == null)
                            {
                                var sessionId = Guid.NewGuid().ToString("N");
                                var filePath = Path.Combine(PribedexDirectory.Session, sessionId + ".txt");
                                session = new Session
                                {
                                    SessionId = sessionId,
                                    FilePath = filePath,
                                    User = activation.User,
                                    ServerUrl = activation.ServerUrl,
                                    DeviceKey = activation.DeviceKey,
                                    Type = SessionType.Auth,
                                    Licenses = new List<PribedexLicense>()
                                };
                                session.Licenses.Add(activation.License);
                            }
                            else
                            {
                                session.User = activation.User;

                                // Licenses are matched by ApplicationSetId. A newer activation for
                                // the same application set replaces the stored license in place
                                // and keeps its index, instead of adding a second entry.
                                var license = session.Licenses.Find(l => l.ApplicationSetId.Equals(activation.License.ApplicationSetId));
                                if (license == null)
                                {
                                    session.Licenses.Add(activation.License);
                                }
                                else
                                {
                                    var index = session.Licenses.IndexOf(license);
                                    session.Licenses[index] = activation.License;
                                }
                            }
                            SessionService.SetSession(session);
                            response.CommandStatusAssembler(status);
                            return response;
                        }
                    }
                    // The session is found by server and user id, not by device key. A new one is
                    // a sign-in session that holds the activation's user, server and device key.
                    session = SessionService.FindSessionByServerUrlAndUserId(activation.ServerUrl, activation.User.UserId);
                    if (session == null)
                    {
                        var sessionId = Guid.NewGuid().ToString("N");
                        var filePath = Path.Combine(PribedexDirectory.Session, sessionId + ".txt");

                        session = new Session
                        {
                            TemporaryKey = request.TemporaryKey,
                            SessionId = sessionId,
                            FilePath = filePath,
                            User = activation.User,
                            ServerUrl = activation.ServerUrl,
                            DeviceKey = activation.DeviceKey,
                            Type = SessionType.Auth,
                            Licenses = new List<PribedexLicense>()
                        };
                        session.Licenses.Add(activation.License);
                    }
                    else
                    {
                        // An existing session takes the request's TemporaryKey and the
                        // activation's user, replacing the stored values.
                        session.TemporaryKey = request.TemporaryKey;
                        session.User = activation.User;

                        // As in the trial path above, a license with the same ApplicationSetId is
                        // replaced at its current index; otherwise the license is appended.
                        var license = session.Licenses.Find(l => l.ApplicationSetId.Equals(activation.License.ApplicationSetId));
                        if (license == null)
                        {
                            session.Licenses.Add(activation.License);
                        }
                        else
                        {
                            var index = session.Licenses.IndexOf(license);
                            session.Licenses[index] = activation.License;
                        }
                    }
                }

                CommandUtil.StartLicense(session, activation.License, false);
                foreach (var app in activation.License.Applications)
                {
                    // Only applications whose id equals the requested one are started; the other
                    // applications of the license are left as they are.
                    if (app.ApplicationId.Equals(request.ApplicationId))
                    {
                        CommandUtil.StartApplication(session, activation.License, app, request.AutoLogoutOnExit, request.ProcessName, false);
                    }
                }
                // The license and its matching application are started before the session is
                // saved, so the saved session includes whatever those calls changed.
                SessionService.SetSession(session);
                var licenseByToken = session.Licenses.Find(l => l.LicenseToken.Equals(activation.License.LicenseToken));
                var application = licenseByToken?.Applications.Find(a => a.ApplicationId.Equals(request.ApplicationId));
                // The license is found again by token in the saved session. When it replaced an
                // older entry, its index is that replaced slot, and this index is returned in
                // LicenseIndex.
                if (licenseByToken == null)
                {
                    throw new Exception("License not found. LicenseToken: " + activation.License.LicenseToken);
                }
                if (application == null)
                {
                    throw new Exception("Application not found. ApplicationId: " + request.ApplicationId);
                }

                // The balloon uses the developer key stored on the matched application, not the
                // one from the request.
                CommandUtil.ShowBalloon(application.DeveloperKey, application.ApplicationId);
                // Recording the token is the last step before the response fields are set. An
                // exception anywhere earlier leaves the token unrecorded, so the same file can be
                // imported again.
                SessionRegistry.WriteImported(activation.License.LicenseToken);

                response.Session = session;
                response.LicenseIndex = session.Licenses.IndexOf(licenseByToken);
                response.CommandStatusAssembler(CommandStatus.Succeed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>抹消依頼ライセンスファイルのエクスポート</summary>
        public CommandResponseExportDeactivationFile ExportDeactivationFile(CommandRequestExportDeactivationFile request)
        {
            // Produces deactivation content for a license token.
            var response = new CommandResponseExportDeactivationFile();

            try
            {
                if (request.LicenseToken.IsEmpty())
                {
                    SystemLog.WriteError("LicenseToken is empty");
                }
                var session = SessionService.FindSessionByLicenseToken(request.LicenseToken, out int licenseIndex);
                
                // When no stored session holds the token, the returned-license history files are
                // searched, so a license no longer kept in a session can still produce its
                // content.
                if (session == null)
                {
                    foreach (var fileInfo in ReturnedLicenseHistoryFile.ReadFiles())
                    {
                        if (fileInfo.LicenseToken == request.LicenseToken)
                        {
                            // The first history entry with an equal token wins, and the content
                            // carries only that token. No history match gives LicenseNotFound.
                            var deactivationJson = ParseUtil.ObjectToJson(new Deactivation() { LicenseToken = fileInfo.LicenseToken });
                            if (string.IsNullOrEmpty(deactivationJson))
                            {
                                throw new Exception("Failed to serialize Deactivation object to JSON.");
                            }

                            response.Content = deactivationJson;
                            response.CommandStatusAssembler(CommandStatus.Succeed);
                            return response;
                        }
                    }

                    response.CommandStatusAssembler(CommandStatus.LicenseNotFound);
                    return response;
                }

                // licenseIndex comes from the same lookup as the session, so it indexes that
                // session's Licenses list.
                var license = session.Licenses[licenseIndex];

                if (!license.IsAuthorized && license.IsLicenseReturnCompleted)
                {
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }

                // For a stored license, the content also carries only its token.
                var json = ParseUtil.ObjectToJson(new Deactivation() { LicenseToken = license.LicenseToken });
                if (string.IsNullOrEmpty(json))
                {
                    throw new Exception("Failed to serialize Deactivation object to JSON.");
                }

                response.Content = json;
                // The history file is written and the license is ended with Exported only after
                // the JSON was built. A serialization failure therefore leaves the license
                // untouched.
                ReturnedLicenseHistoryFile.CreateFile(session, license);
                CommandUtil.EndLicense(session, license, LicenseTokenStatusValue.Exported, true);

                response.CommandStatusAssembler(CommandStatus.Succeed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>試用ライセンスファイルの検証処理</summary>
        public CommandResponseValidateTrialFile ValidateTrialFile(CommandRequestValidateTrialFile request)
        {
            // Checks a trial file for one application through CommandUtil.ValidateTrial. It
            // reports the license name, trial number, term unit and start and end times without
            // storing anything.
            var response = new CommandResponseValidateTrialFile();

            try
            {
                if (request.Content.IsEmpty())
                {
                    SystemLog.WriteError("Content is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }

                var status = CommandUtil.ValidateTrial(request.ApplicationId, request.Content, out var trial);
                // Any status other than Succeed from ValidateTrial is passed through, and none of
                // the trial fields are filled.
                if (status != CommandStatus.Succeed)
                {
                    response.CommandStatusAssembler(status);
                    return response;
                }

                // IsAuthorized is set only on the parsed trial object; this method never saves
                // that object to a session.
                trial.License.IsAuthorized = true;

                response.LicenseName = trial.License.LicenseName;
                response.TrialNumber = trial.TrialNumber;
                response.TermUnit = trial.TrialTermUnit;
                response.LicenseStartAt = trial.License.LicenseStartAt;
                response.LicenseEndAt = trial.License.LicenseEndAt;
                response.CommandStatusAssembler(CommandStatus.Succeed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>試用ライセンスファイルのインポート</summary>
        public CommandResponseImportTrialFile ImportTrialFile(CommandRequestImportTrialFile request)
        {
            // Imports a trial file. After the same ValidateTrial check used by ValidateTrialFile,
            // the trial license is merged into the trial session for ServerUrl, started for the
            // requested application, and saved.
            var response = new CommandResponseImportTrialFile();

            try
            {
                if (request.Content.IsEmpty())
                {
                    SystemLog.WriteError("Content is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }

                var status = CommandUtil.ValidateTrial(request.ApplicationId, request.Content, out var trial);
                if (status != CommandStatus.Succeed)
                {
                    response.CommandStatusAssembler(status);
                    return response;
                }

                // セッションファイルがある場合は追加、ない場合は作成
                var session = SessionService.FindSessionByServerUrlAndTrial(request.ServerUrl);
                if (session == null)
                {

                    // A new trial session gets a hyphen-free GUID as its id and file name and has
                    // no user.
                    var sessionId = Guid.NewGuid().ToString("N");
                    var filePath = Path.Combine(PribedexDirectory.Session, sessionId + ".txt");

                    session = new Session
                    {
                        Type = SessionType.Trial,
                        TemporaryKey = request.TemporaryKey,
                        SessionId = sessionId,
                        FilePath = filePath,
                        ServerUrl = request.ServerUrl,
                        DeviceKey = request.DeviceKey,
                        Licenses = new List<PribedexLicense>(),
                    };
                    session.Licenses.Add(trial.License);
                }
                else
                {
                    session.TemporaryKey = request.TemporaryKey;

                    // In an existing trial session, the license with the same ApplicationSetId is
                    // replaced at its index; otherwise the trial license is appended.
                    var license = session.Licenses.Find(l => l.ApplicationSetId.Equals(trial.License.ApplicationSetId));
                    if (license == null)
                    {
                        session.Licenses.Add(trial.License);
                    }
                    else
                    {
                        var index = session.Licenses.IndexOf(license);
                        session.Licenses[index] = trial.License;
                    }
                }

                // The license and the requested application are started before SetSession, so the
                // saved session includes those changes.
                CommandUtil.StartLicense(session, trial.License, false);
                foreach (var app in trial.License.Applications)
                {
                    if (app.ApplicationId.Equals(request.ApplicationId))
                    {
                        CommandUtil.StartApplication(session, trial.License, app, request.AutoLogoutOnExit, request.ProcessName, false);
                    }
                }
                // The session is saved before the registry step and the application lookup below.
                // An exception after this line still leaves the imported license stored.
                SessionService.SetSession(session);

                // 使用済みかどうか
                var termDateFrom = SessionRegistry.ReadTermDateFrom(trial.License.ApplicationSetId, trial.License.Applications[0].DeveloperKey);
                // The trial's end time is stored per application set and developer key only when
                // none exists yet, so importing the same trial again does not overwrite the
                // recorded value. The developer key is read from the first application in the
                // list.
                if (termDateFrom == null)
                {
                    SessionRegistry.WriteTermDateFrom(trial.License.ApplicationSetId, trial.License.Applications[0].DeveloperKey, trial.License.LicenseEndAt);
                }

                // ApplicationId is matched with Equals, exactly and case-sensitively. No match
                // throws and is reported as Failed.
                var application = trial.License.Applications.Find(a => a.ApplicationId.Equals(request.ApplicationId));
                if (application == null)
                {
                    throw new Exception("Application not found. ApplicationId: " + request.ApplicationId);
                }
                CommandUtil.ShowBalloon(application.DeveloperKey, application.ApplicationId);

                response.Session = session;
                // trial.License is the object just added or placed in the list, so IndexOf finds
                // its position.
                response.LicenseIndex = session.Licenses.IndexOf(trial.License);
                response.CommandStatusAssembler(CommandStatus.Succeed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>ライセンストークンの確認処理</summary>
        public CommandResponseCheckLicenseToken CheckLicenseToken(CommandRequestCheckLicenseToken request)
        {
            // Reports whether a license token can be used. A token held by a stored session is
            // judged by that license's IsAuthorized and LicenseTokenStatus. A token no session
            // holds is judged by the status LogManager returns for it.
            var response = new CommandResponseCheckLicenseToken();

            try
            {
                if (request.LicenseToken.IsEmpty())
                {
                    SystemLog.WriteError("LicenseToken is empty");
                }

                // licenseIndex is valid only when a session was found; the branch below handles
                // the case with no session.
                var session = SessionService.FindSessionByLicenseToken(request.LicenseToken, out var licenseIndex);
                if (session == null)
                {
                    // Both branches map statuses the same way, and comparisons ignore case.
                    // Returned and Exported give LicenseNotFound, Expired gives LicenseExpired,
                    // Invalidate gives Invalidate, Disconnection gives NoNetworkConnection,
                    // NotResponding gives ApiConnectionError, None gives LicenseError, and
                    // anything else gives Failed.
                    var status = LogManager.GetLicenseTokenStatus(request.LicenseToken);
                    if (status.CompareNoCase(LicenseTokenStatusValue.Returned))
                    {
                        response.CommandStatusAssembler(CommandStatus.LicenseNotFound);
                        return response;
                    }
                    if (status.CompareNoCase(LicenseTokenStatusValue.Exported))
                    {
                        response.CommandStatusAssembler(CommandStatus.LicenseNotFound);
                        return response;
                    }
                    if (status.CompareNoCase(LicenseTokenStatusValue.Expired))
                    {
                        response.CommandStatusAssembler(CommandStatus.LicenseExpired);
                        return response;
                    }
                    if (status.CompareNoCase(LicenseTokenStatusValue.Invalidate))
                    {
                        response.CommandStatusAssembler(CommandStatus.Invalidate);
                        return response;
                    }
                    if (status.CompareNoCase(LicenseTokenStatusValue.Disconnection))
                    {
                        response.CommandStatusAssembler(CommandStatus.NoNetworkConnection);
                        return response;
                    }
                    if (status.CompareNoCase(LicenseTokenStatusValue.NotResponding))
                    {
                        response.CommandStatusAssembler(CommandStatus.ApiConnectionError);
                        return response;
                    }
                    if (status.CompareNoCase(LicenseTokenStatusValue.None))
                    {
                        response.CommandStatusAssembler(CommandStatus.LicenseError);
                        return response;
                    }

                    response.CommandStatusAssembler(CommandStatus.Failed);
                    return response;
                }

                // An authorized license answers Succeed whatever its stored status value. The
                // status table below applies only to licenses that are not authorized.
                var license = session.Licenses[licenseIndex];

                if (license.IsAuthorized)
                {
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                    return response;
                }

                if (license.LicenseTokenStatus.CompareNoCase(LicenseTokenStatusValue.Returned))
                {
                    response.CommandStatusAssembler(CommandStatus.LicenseNotFound);
                    return response;
                }
                if (license.LicenseTokenStatus.CompareNoCase(LicenseTokenStatusValue.Exported))
                {
                    response.CommandStatusAssembler(CommandStatus.LicenseNotFound);
                    return response;
                }
                if (license.LicenseTokenStatus.CompareNoCase(LicenseTokenStatusValue.Expired))
                {
                    response.CommandStatusAssembler(CommandStatus.LicenseExpired);
                    return response;
                }
                if (license.LicenseTokenStatus.CompareNoCase(LicenseTokenStatusValue.Invalidate))
                {
                    response.CommandStatusAssembler(CommandStatus.Invalidate);
                    return response;
                }
                if (license.LicenseTokenStatus.CompareNoCase(LicenseTokenStatusValue.Disconnection))
                {
                    response.CommandStatusAssembler(CommandStatus.NoNetworkConnection);
                    return response;
                }
                if (license.LicenseTokenStatus.CompareNoCase(LicenseTokenStatusValue.NotResponding))
                {
                    response.CommandStatusAssembler(CommandStatus.ApiConnectionError);
                    return response;
                }
                if (license.LicenseTokenStatus.CompareNoCase(LicenseTokenStatusValue.None))
                {
                    response.CommandStatusAssembler(CommandStatus.LicenseError);
                    return response;
                }

                response.CommandStatusAssembler(CommandStatus.Failed);
                return response;
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>認証処理</summary>
        public CommandResponseCheckAuth CheckAuth(CommandRequestCheckAuth request)
        {
            // Tells whether a caller is already signed in (AuthN) or already holds an authorized
            // license for an application (AuthNAndAuthZ). Any other AuthType text, or no match,
            // gives Failed.
            var response = new CommandResponseCheckAuth();

            try
            {
                // AuthType is compared, ignoring case, with the ToString text of the matching
                // AuthType value.
                if (request.AuthType.CompareNoCase(AuthType.AuthN.ToString()))
                {
                    // Only sessions for the requested server and device key are considered; the
                    // first sign-in session among them decides the answer.
                    var sessions = SessionService.FindSessionsByServerUrlAndDeviceKey(request.ServerUrl, request.DeviceKey);
                    if (sessions.Count > 0)
                    {
                        foreach (var sessionByServerUrl in sessions)
                        {
                            if (sessionByServerUrl.Type.CompareNoCase(SessionType.Auth))
                            {
                                // TemporaryKeyが指定されていれば更新
                                if (!request.TemporaryKey.IsEmpty())
                                {
                                    // A non-empty TemporaryKey replaces the stored one, and the
                                    // session is saved right away. An empty key leaves the session
                                    // as it was.
                                    sessionByServerUrl.TemporaryKey = request.TemporaryKey;
                                    SessionService.SetSession(sessionByServerUrl);
                                }

                                response.CommandStatusAssembler(CommandStatus.Succeed);
                                return response;
                            }
                        }
                    }
                }
                else if (request.AuthType.CompareNoCase(AuthType.AuthNAndAuthZ.ToString()))
                {
                    // Only authorized licenses are considered, in the order SessionService returns
                    // them. The first one whose session passes the server and device key test
                    // starts the application and answers Succeed.
                    var licenseByDeveloperKeyAndApplicationId = SessionService.FindLicenseByDeveloperKeyAndApplicationId(request.DeveloperKey, request.ApplicationId);
                    foreach (var license in licenseByDeveloperKeyAndApplicationId)
                    {
                        if (license.IsAuthorized)
                        {
                            // 認可済み
                            var app = license.Applications.Find(app => app.ApplicationId == request.ApplicationId);
                            // The application is looked up on the license object itself and
                            // matched with ==. A missing application throws, and the method
                            // reports Failed.
                            if (app == null)
                            {
                                throw new Exception("Application not found. ApplicationId: " + request.ApplicationId);
                            }

                            var session = SessionService.FindSessionByLicense(license);
                            if (session == null)
                            {
                                throw new Exception("Session not found for AuthNAndAuthZ");
                            }

                            if (session.Type.CompareNoCase(SessionType.Auth))
                            {
                                // ServerUrlとDeviceKeyが変わればNG
                                if (!(session.ServerUrl.Equals(request.ServerUrl) && session.DeviceKey.Equals(request.DeviceKey)))
                                {
                                    // A sign-in session must match both the requested ServerUrl
                                    // and DeviceKey exactly. A mismatch skips to the next license
                                    // rather than failing.
                                    continue;
                                }

                                // TemporaryKeyが指定されていれば更新
                                if (!request.TemporaryKey.IsEmpty())
                                {
                                    // The new TemporaryKey is assigned on the session object
                                    // before StartApplication receives it.
                                    session.TemporaryKey = request.TemporaryKey;
                                }

                                // The application is started with the AutoLogoutOnExit and
                                // ProcessName stored on the application, not with values from this
                                // request.
                                CommandUtil.StartApplication(session, license, app, app.AutoLogoutOnExit, app.ProcessName, true);

                                response.CommandStatusAssembler(CommandStatus.Succeed);
                                return response;
                            }
                            else
                            {
                                // DeviceKeyが変わればNG
                                if (!session.DeviceKey.Equals(request.DeviceKey))
                                {
                                    // Sessions of other types are matched on DeviceKey alone.
                                    continue;
                                }

                                // TemporaryKeyが指定されていれば更新
                                if (!request.TemporaryKey.IsEmpty())
                                {
                                    session.TemporaryKey = request.TemporaryKey;
                                }

                                CommandUtil.StartApplication(session, license, app, app.AutoLogoutOnExit, app.ProcessName, true);

                                response.CommandStatusAssembler(CommandStatus.Succeed);
                                return response;
                            }
                        }
                    }
                }

                // Failed is also the answer when sessions or licenses exist but none passed the
                // tests above.
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>ライセンスの借用</summary>
        public CommandResponseBorrowLicense BorrowLicense(CommandRequestBorrowLicense request)
        {
            // Turns a network license into a borrowed one through the server.
            var response = new CommandResponseBorrowLicense();

            try
            {
                if (request.LicenseToken.IsEmpty())
                {
                    SystemLog.WriteError("LicenseToken is empty");
                }

                var session = SessionService.FindSessionByLicenseToken(request.LicenseToken, out int licenseIndex);

                // A token held by no session gives Failed here, not LicenseNotFound as in
                // Deauthorization.
                if (session == null)
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                    return response;
                }
                // Only users whose buyer role is admin or borrow, compared ignoring case, may
                // borrow. Any other role gives NotAthorized before the license is examined.
                if (!session.User.BuyerRole.CompareNoCase("admin") && !session.User.BuyerRole.CompareNoCase("borrow"))
                {
                    response.CommandStatusAssembler(CommandStatus.NotAthorized);
                    return response;
                }

                var license = session.Licenses[licenseIndex];
                // Only a license of type Network qualifies. An already borrowed or standalone
                // license gives Failed without a server call.
                if (!license.LicenseTokenType.CompareNoCase(TokenType.Network))
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                    return response;
                }

                // The server's answer decides the borrow end: BorrowEndAt is taken from the
                // response body, not from the requested value, and the type becomes Borrow before
                // the session is saved. A non-OK status or an empty body leaves the license
                // unchanged and returns Failed.
                var apiResponse = AgentClient.PostRuntimeLicenseTokenBorrow(license.LicenseToken, request.BorrowEndAt, session.ServerUrl);
                if (apiResponse.StatusCode == HttpStatusCode.OK && apiResponse.Body != null)
                {
                    license.BorrowEndAt = ParseUtil.StrToDateTime(apiResponse.Body.BorrowEndAt);
                    license.LicenseTokenType = TokenType.Borrow;
                    SessionService.SetSession(session);

                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                }

            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>ライセンスの返却</summary>
        public CommandResponseReturnLicense ReturnLicense(CommandRequestReturnLicense request)
        {
            // Ends a borrow early.
            var response = new CommandResponseReturnLicense();

            try
            {
                if (request.LicenseToken.IsEmpty())
                {
                    SystemLog.WriteError("LicenseToken is empty");
                }

                var session = SessionService.FindSessionByLicenseToken(request.LicenseToken, out int licenseIndex);

                if (session == null)
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                    return response;
                }

                var license = session.Licenses[licenseIndex];
                // Only a Borrow license is accepted; any other type gives Failed without a server
                // call.
                if (!license.LicenseTokenType.CompareNoCase(TokenType.Borrow))
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                    return response;
                }

                // Only 204 NoContent confirms the return. On any other status, the license stays a
                // Borrow license and nothing is saved.
                var apiResponse = AgentClient.DeleteRuntimeLicenseTokenBorrow(license.LicenseToken, session.ServerUrl);
                if (apiResponse.StatusCode == HttpStatusCode.NoContent)
                {
                    // The type goes back to Network, and the session is saved so the change is
                    // kept.
                    license.LicenseTokenType = TokenType.Network;
                    SessionService.SetSession(session);

                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                }

            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }
        
        /// <summary>セッション一覧の取得</summary>
        public CommandResponseGetSessions GetSessions(CommandRequestGetSessions request)
        {
            // Returns every stored session. Success returns from inside the try; an exception
            // falls through to the Failed status set after the catch.
            var response = new CommandResponseGetSessions();
            try
            {
                var sessions = SessionService.GetSessions();
                response.Sessions = sessions;
                response.CommandStatusAssembler(CommandStatus.Succeed);
                return response;
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
            }

            response.CommandStatusAssembler(CommandStatus.Failed);
            return response;
        }

        /// <summary>一時キーよりセッションを取得</summary>
        public CommandResponseGetSessionByTemporaryKey GetSessionByTemporaryKey(CommandRequestGetSessionByTemporaryKey request)
        {
            var response = new CommandResponseGetSessionByTemporaryKey();

            try
            {
                if (request.TemporaryKey.IsEmpty())
                {
                    SystemLog.WriteError("TemporaryKey is empty");
                }

                // No session with that TemporaryKey gives Failed here, rather than AccountNotFound
                // as in the other finders.
                var session = SessionService.FindSessionByTemporaryKey(request.TemporaryKey);

                if (session != null)
                {
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                    response.Session = session;
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>一時キーとアプリケーションIDよりセッションを取得</summary>
        public CommandResponseGetSessionByTemporaryKeyAndApplicationId GetSessionByTemporaryKeyAndApplicationId(CommandRequestGetSessionByTemporaryKeyAndApplicationId request)
        {
            var response = new CommandResponseGetSessionByTemporaryKeyAndApplicationId();

            try
            {
                if (request.TemporaryKey.IsEmpty())
                {
                    SystemLog.WriteError("TemporaryKey is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }

                // The session is looked up by both TemporaryKey and ApplicationId. licenseIndex
                // gives the position of the matching license in that session and is returned only
                // on a match.
                var session = SessionService.FindSessionByTemporaryKeyAndApplicationId(request.TemporaryKey, request.ApplicationId, out int licenseIndex);

                if (session != null)
                {
                    response.Session = session;
                    response.LicenseIndex = licenseIndex;
                    response.CommandStatusAssembler(CommandStatus.Succeed);

                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.AccountNotFound);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>開発キーとアプリケーションIDよりセッションを取得</summary>
        public CommandResponseGetSessionByDeveloperKeyAndApplicationId GetSessionByDeveloperKeyAndApplicationId(CommandRequestGetSessionByDeveloperKeyAndApplicationId request)
        {
            // Picks one session for a developer key and application id in three passes. A session
            // holding an authorized license comes first, then a sign-in session holding an
            // unauthorized one, and otherwise the session of the first license found.
            var response = new CommandResponseGetSessionByDeveloperKeyAndApplicationId();

            try
            {
                if (request.DeveloperKey.IsEmpty())
                {
                    SystemLog.WriteError("DeveloperKey is empty");
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }
                // For example, with L1 unauthorized in a trial session and L2 unauthorized in a
                // sign-in session, the first pass finds nothing and the second returns L2's
                // session and index. L1 is returned only when no sign-in session holds any of the
                // licenses.
                var licenses = SessionService.FindLicenseByDeveloperKeyAndApplicationId(request.DeveloperKey, request.ApplicationId);

                if (licenses.Count > 0)
                {
                    foreach (var license in licenses)
                    {
                        if (license.IsAuthorized)
                        {
                            // 認可済みライセンスがあった場合はそれを返す
                            var session = SessionService.FindSessionByLicense(license);
                            if (session == null)
                            {
                                throw new Exception("Session not found for Authorized. ApplicationId: " + request.ApplicationId);
                            }

                            response.Session = session;
                            // LicenseIndex is computed with IndexOf on the found session, so it
                            // refers to that session's Licenses list.
                            response.LicenseIndex = session.Licenses.IndexOf(license);
                            response.CommandStatusAssembler(CommandStatus.Succeed);
                            return response;
                        }
                    }

                    // In this pass, a session that cannot be found is skipped, not treated as an
                    // error as in the first pass.
                    foreach (var license in licenses)
                    {
                        // 未認可ライセンスの場合、認証済みセッションがあればそれを返す。
                        var session = SessionService.FindSessionByLicense(license);
                        if (session != null && session.Type.CompareNoCase(SessionType.Auth))
                        {
                            response.Session = session;
                            response.LicenseIndex = session.Licenses.IndexOf(license);
                            response.CommandStatusAssembler(CommandStatus.Succeed);
                            return response;
                        }
                    }

                    //認証済みでない場合は認可できないので、最初のライセンスのセッションを返す。
                    var firstSession = SessionService.FindSessionByLicense(licenses[0]);
                    // The fallback uses the first license in the order SessionService returned the
                    // list. A missing session throws and is reported as Failed.
                    if (firstSession == null)
                    {
                        throw new Exception("Session not found for First. ApplicationId: " + request.ApplicationId);
                    }

                    response.Session = firstSession;
                    response.LicenseIndex = firstSession.Licenses.IndexOf(licenses[0]);
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                    return response;
                }

                // An empty license list gives AccountNotFound.
                response.CommandStatusAssembler(CommandStatus.AccountNotFound);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>セッションIDより取得</summary>
        public CommandResponseGetSessionBySessionId GetSessionBySessionId(CommandRequestGetSessionBySessionId request)
        {
            var response = new CommandResponseGetSessionBySessionId();

            try
            {
                if (request.SessionId.IsEmpty())
                {
                    SystemLog.WriteError("SessionId is empty");
                }

                // Looks up one session by id; no match gives AccountNotFound.
                var session = SessionService.FindSessionBySessionId(request.SessionId);

                if (session != null)
                {
                    response.Session = session;
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.AccountNotFound);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>セッションIDとアプリケーションセットIDよりセッションを取得</summary>
        public CommandResponseGetSessionBySessionIdAndApplicationSetId GetSessionBySessionIdAndApplicationSetId(CommandRequestGetSessionBySessionIdAndApplicationSetId request)
        {
            var response = new CommandResponseGetSessionBySessionIdAndApplicationSetId();

            try
            {
                if (request.SessionId.IsEmpty())
                {
                    SystemLog.WriteError("SessionId is empty");
                }
                if (request.ApplicationSetId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationSetId is empty");
                }
                // Works like GetSessionBySessionId, but also needs a license with the given
                // ApplicationSetId and returns that license's index.
                var session = SessionService.FindSessionBySessionIdAndApplicationSetId(request.SessionId, request.ApplicationSetId, out int licenseIndex);

                if (session != null)
                {
                    response.Session = session;
                    response.LicenseIndex = licenseIndex;
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.AccountNotFound);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>サーバーURLよりセッション情報を取得</summary>
        public CommandResponseGetSessionByServerUrl GetSessionByServerUrl(CommandRequestGetSessionByServerUrl request)
        {
            var response = new CommandResponseGetSessionByServerUrl();

            try
            {
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                } 

                // Returns the first sign-in session stored for the server. Type is compared with
                // ==, which is exact and case-sensitive, unlike the CompareNoCase tests elsewhere.
                foreach (var session in SessionService.FindSessionsByServerUrl(request.ServerUrl))
                {
                    if (session.Type == SessionType.Auth) //認証セッションのデータを返す
                    {
                        response.Session = session;
                        response.CommandStatusAssembler(CommandStatus.Succeed);
                        return response;
                    }
                }

                // A server with no sign-in session gives AccountNotFound, even when sessions of
                // other types exist for it.
                response.CommandStatusAssembler(CommandStatus.AccountNotFound);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>セッションの作成</summary>
        public CommandResponseCreateSession CreateSession(CommandRequestCreateSession request)
        {
            var response = new CommandResponseCreateSession();

            try
            {
                if (request.AccessToken.IsEmpty())
                {
                    SystemLog.WriteError("AccessToken is empty");
                }

                // Builds and stores a session from tokens the caller already holds, through
                // CommandUtil.CreateSession. Any status other than Succeed is passed through
                // unchanged.
                var commandStatus = CommandUtil.CreateSession(request.AccessToken, request.RefreshToken, request.ExpiresIn, request.ExpiredAt, request.ServerUrl, request.DeviceKey, request.TemporaryKey, out var session);

                if (commandStatus == CommandStatus.Succeed)
                {
                    if (session == null)
                    {
                        // A Succeed status without a session object is turned into an exception
                        // and reported as Failed.
                        throw new Exception("Session is null after creation.");     
                    }
                    response.Session = session;
                    response.CommandStatusAssembler(commandStatus);
                    return response;
                }

                response.CommandStatusAssembler(commandStatus);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }

            return response;
        }

        /// <summary>セッションの更新</summary>
        public CommandResponseRefreshSession RefreshSession(CommandRequestRefreshSession request)
        {
            // Renews the tokens of a stored session and reloads its user from the server.
            var response = new CommandResponseRefreshSession();

            try
            {
                if (request.SessionId.IsEmpty())
                {
                    SystemLog.WriteError("SessionId is empty");
                }

                // An unknown SessionId throws and is reported as Failed, not as AccountNotFound.
                var session = SessionService.FindSessionBySessionId(request.SessionId) ?? throw new Exception("Session not found for SessionId: " + request.SessionId);
                // The refresh call uses the stored user id and refresh token. A non-OK status or
                // an empty body returns Failed and leaves the session unchanged.
                var recAccess = AgentClient.PostRuntimeAccessTokenRefresh(session.User.UserId, session.RefreshToken, session.ServerUrl);
                if (recAccess.StatusCode == HttpStatusCode.OK && recAccess.Body != null)
                {
                    //ユーザー情報を最新化するために再取得を行う。
                    var recUser = AgentClient.GetRuntimeUser(recAccess.Body.AccessToken, session.ServerUrl);
                    // The user is fetched with the new access token before anything is written to
                    // the session. If this call fails, the stored session keeps its old tokens and
                    // user.
                    if (recUser.StatusCode != HttpStatusCode.OK || recUser.Body == null)
                    {
                        response.CommandStatusAssembler(CommandStatus.Failed);
                        return response;
                    }

                    // A new user object replaces the old one with every field from the server
                    // response. A changed buyer role therefore takes effect at once, for example
                    // in BorrowLicense's role check.
                    session.User = new PribedexUser
                    {
                        UserId = recUser.Body.User.UserId,
                        FirebaseUserId = recUser.Body.User.FirebaseUserId,
                        UserName = recUser.Body.User.UserName,
                        Email = recUser.Body.User.Email,
                        LicenseTeamId = recUser.Body.User.LicenseTeamId,
                        LicenseTeamName = recUser.Body.User.LicenseTeamName,
                        BuyerRole = recUser.Body.User.BuyerRole,
                        Metadata = recUser.Body.User.Metadata
                    };
                    session.AccessToken = recAccess.Body.AccessToken;
                    session.RefreshToken = recAccess.Body.RefreshToken;
                    session.ExpiresIn = recAccess.Body.ExpiresIn;
                    // ExpiredAt is computed locally as the current UTC time plus ExpiresIn
                    // seconds. With an ExpiresIn of 3600, it lies one hour after this line runs.
                    session.ExpiredAt = DateTimeUtil.UtcNow().AddSeconds(session.ExpiresIn);

                    // The tokens and the user are saved together in one SetSession call, only
                    // after both server calls succeeded.
                    SessionService.SetSession(session);

                    response.Session = session;
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>セッションの削除</summary>
        public CommandResponseDeleteSession DeleteSession(CommandRequestDeleteSession request)
        {
            var response = new CommandResponseDeleteSession();

            try
            {
                if (request.SessionId.IsEmpty())
                {
                    SystemLog.WriteError("SessionId is empty");
                }

                // Removes a stored session by id.
                var session = SessionService.FindSessionBySessionId(request.SessionId);

                // The && skips UnsetSession when no session was found. Failed covers both an
                // unknown id and an UnsetSession call that returns false.
                if (session != null && SessionService.UnsetSession(session))
                {
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>セッションライセンスの削除</summary>
        public CommandResponseDeleteSessionLicense DeleteSessionLicense(CommandRequestDeleteSessionLicense request)
        {
            // Removes one license from a session, located by its token.
            var response = new CommandResponseDeleteSessionLicense();

            try
            {
                if (request.SessionId.IsEmpty())
                {
                    SystemLog.WriteError("SessionId is empty");
                }
                if (request.LicenseToken.IsEmpty())
                {
                    SystemLog.WriteError("LicenseToken is empty");
                }

                var session = SessionService.FindSessionBySessionId(request.SessionId) ?? throw new Exception($"Session not found for SessionId: " + request.SessionId);
                // The token is matched with Equals, exactly and case-sensitively. No match gives
                // Failed.
                var license = session.Licenses.Find(l => l.LicenseToken.Equals(request.LicenseToken));
                if (license == null)
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                    return response;
                }
                // In a sign-in session, an authorized license cannot be removed this way and gives
                // Failed. In other session types, the license is removed whether it is authorized
                // or not.
                if (session.Type.CompareNoCase(SessionType.Auth) && license.IsAuthorized)
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                    return response;
                }

                // The license is removed in memory and the session saved at once, so the change is
                // kept.
                session.Licenses.Remove(license);
                SessionService.SetSession(session);
                response.CommandStatusAssembler(CommandStatus.Succeed);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>プログラム定義での最新バージョンの取得</summary>
        public CommandResponseGetLatestVersion GetLatestVersion(CommandRequestGetLatestVersion request)
        {
            var response = new CommandResponseGetLatestVersion();

            try
            {
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }

                // Asks the server for the latest version of the given application. A non-OK
                // status, or a missing body or version, gives Failed.
                var apiResponse = AgentClient.GetLatestVersion(request.ApplicationId, request.ServerUrl);

                if (apiResponse.StatusCode == HttpStatusCode.OK && apiResponse.Body != null && apiResponse.Body.Version != null)
                {
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                    response.LatestVersion = apiResponse.Body.Version;
                }
                else
                {
                    response.CommandStatusAssembler(CommandStatus.Failed);
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>アップデーターの更新が必要かどうかと更新情報を取得する。</summary>
        public CommandResponseGetUpdaterSetting GetUpdaterSetting(CommandRequestGetUpdaterSetting request)
        {
            // Decides whether the updater helper must run and, if so, builds its arguments.
            var response = new CommandResponseGetUpdaterSetting();

            try
            {
                if (request.ServerUrl.IsEmpty())
                {
                    SystemLog.WriteError("ServerUrl is empty");
                }
                if (!request.ServerUrl.IsValidUri())
                {
                    SystemLog.WriteError("ServerUrl is not a well-formed URI string. ServerUrl = " + request.ServerUrl);
                }
                if (request.ApplicationId.IsEmpty())
                {
                    SystemLog.WriteError("ApplicationId is empty");
                }

                // アップデーターの更新があるかどうか
                var isUpdatedUpdater = false;
                // Two versions are checked against the server: this service's own assembly, looked
                // up under Const.ApplicationId, and the caller's application, looked up under the
                // request's ApplicationId.
                var apiUpdaterResponse = AgentClient.GetLatestVersion(Const.ApplicationId, request.ServerUrl);
                // A server answer counts only when the version, download path and setup file path
                // are all present; if any of them is missing, the update flag stays false.
                if (apiUpdaterResponse.StatusCode == HttpStatusCode.OK && apiUpdaterResponse.Body != null && apiUpdaterResponse.Body.Version != null && apiUpdaterResponse.Body.DownloadPath != null && apiUpdaterResponse.Body.SetupFilePath != null)
                {
                    var oldUpdater = Assembly.GetExecutingAssembly().GetName().Version;
                    var newUpdater = ParseUtil.StrToVersion(apiUpdaterResponse.Body.Version ?? "0.0.0");
                    isUpdatedUpdater = oldUpdater?.CompareTo(newUpdater) < 0;
                }

                // ランタイムの更新があるかどうか
                var apiRuntimeResponse = AgentClient.GetLatestVersion(request.ApplicationId, request.ServerUrl);
                // The caller's version comes from request.Version. A server version of "2.1.0"
                // against a request version of "2.0.9" gives true.
                var isUpdatedRuntime = false;
                if (apiRuntimeResponse.StatusCode == HttpStatusCode.OK && apiRuntimeResponse.Body != null && apiRuntimeResponse.Body.Version != null && apiRuntimeResponse.Body.DownloadPath != null && apiRuntimeResponse.Body.SetupFilePath != null)
                {
                    var oldRuntime = ParseUtil.StrToVersion(request.Version);
                    var newRuntime = ParseUtil.StrToVersion(apiRuntimeResponse.Body.Version ?? "0.0.0");
                    isUpdatedRuntime = oldRuntime.CompareTo(newRuntime) < 0;
                }

                // 更新がなければここで終了
                if (!isUpdatedUpdater && !isUpdatedRuntime)
                {
                    // When neither update is needed, IsNeedUpdater is false, no process or
                    // arguments are set, and the status is still Succeed.
                    response.IsNeedUpdater = false;
                    response.CommandStatusAssembler(CommandStatus.Succeed);
                    return response;
                }

                // 更新があるなら更新情報を渡して終了
                response.IsNeedUpdater = true;
                // oldAppVersion falls back to 0.0.0, so ToString(3) below always has three fields
                // to print.
                var process = ModuleName.Updater;
                var oldAppVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version("0.0.0");
                string[] tmp;

                // -c always comes first. -r and the runtime options describe this service's
                // update, taken from the Const.ApplicationId answer. -a and the application
                // options describe the caller's update. When both are newer, both groups appear.
                // The runtime old version is the assembly's, the application old version is
                // request.Version, and each new version is written with three fields.
                if (isUpdatedUpdater && isUpdatedRuntime)
                {
                    tmp = new[] {
                        "-c", 
                        "-r",
                        "--runtimeId", ToSafeArgumentText(apiUpdaterResponse.Body.ApplicationId),
                        "--runtimeName", ToSafeArgumentText(apiUpdaterResponse.Body.ApplicationName),
                        "--runtimeOldVersion", ToSafeArgumentText(oldAppVersion.ToString(3)),
                        "--runtimeNewVersion", ToSafeArgumentText(ParseUtil.StrToVersion(apiUpdaterResponse.Body.Version).ToString(3)),
                        "--runtimeDownloadPath", ToSafeArgumentText(apiUpdaterResponse.Body.DownloadPath),
                        "--runtimeSetupFilePath", ToSafeArgumentText(apiUpdaterResponse.Body.SetupFilePath),
                        //ランタイムとアプリケーションは同一ドメインだが将来的な分離を見越して別に行っている。
                        "-a",
                        "--applicationId", ToSafeArgumentText(apiRuntimeResponse.Body.ApplicationId),
                        "--applicationName", ToSafeArgumentText(apiRuntimeResponse.Body.ApplicationName),
                        "--applicationOldVersion", ToSafeArgumentText(ParseUtil.StrToVersion(request.Version).ToString(3)),
                        "--applicationNewVersion", ToSafeArgumentText(ParseUtil.StrToVersion(apiRuntimeResponse.Body.Version).ToString(3)),
                        "--applicationDownloadPath", ToSafeArgumentText(apiRuntimeResponse.Body.DownloadPath),
                        "--applicationSetupFilePath", ToSafeArgumentText(apiRuntimeResponse.Body.SetupFilePath),
                    };
                }
                else if (isUpdatedUpdater)
                {
                    // Only the service itself is newer, so the application group is left out.
                    tmp = new[] {
                        "-c",
                        "-r",
                        "--runtimeId", ToSafeArgumentText(apiUpdaterResponse.Body.ApplicationId),
                        "--runtimeName", ToSafeArgumentText(apiUpdaterResponse.Body.ApplicationName),
                        "--runtimeOldVersion", ToSafeArgumentText(oldAppVersion.ToString(3)),
                        "--runtimeNewVersion", ToSafeArgumentText(ParseUtil.StrToVersion(apiUpdaterResponse.Body.Version).ToString(3)),
                        "--runtimeDownloadPath", ToSafeArgumentText(apiUpdaterResponse.Body.DownloadPath),
                        "--runtimeSetupFilePath", ToSafeArgumentText(apiUpdaterResponse.Body.SetupFilePath),
                    };
                }
                else
                { 
                    // Only the caller's application is newer, so the runtime group and -r are left
                    // out.
                    tmp = new[] {
                        "-c",
                        //ランタイムとアプリケーションは同一ドメインだが将来的な分離を見越して別に行っている。
                        "-a",
                        "--applicationId", ToSafeArgumentText(apiRuntimeResponse.Body.ApplicationId),
                        "--applicationName", ToSafeArgumentText(apiRuntimeResponse.Body.ApplicationName),
                        "--applicationOldVersion", ToSafeArgumentText(ParseUtil.StrToVersion(request.Version).ToString(3)),
                        "--applicationNewVersion", ToSafeArgumentText(ParseUtil.StrToVersion(apiRuntimeResponse.Body.Version).ToString(3)), 
                        "--applicationDownloadPath", ToSafeArgumentText(apiRuntimeResponse.Body.DownloadPath),
                        "--applicationSetupFilePath", ToSafeArgumentText(apiRuntimeResponse.Body.SetupFilePath),
                    };
                }

                var args = ToArgument(tmp);

                // Process and Args are set only when an update exists; the no-update return above
                // leaves them unset.
                response.Process = process;
                response.Args = args;
                response.CommandStatusAssembler(CommandStatus.Succeed);


            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                response.CommandStatusAssembler(CommandStatus.Failed);
            }
            return response;
        }

        /// <summary>
        /// Joins the parts with a single space after each one, including the last. For example,
        /// ["-k", "\"x\""] becomes -k "x" with a trailing space, and an empty array gives an empty
        /// string. The parts are added as given; quoting is done beforehand by ToSafeArgumentText.
        /// </summary>
        private string ToArgument(string[] txtList)
        {
            var text = string.Empty;

            for (int i = 0; i < txtList.Length; i++)
            {
                // 改行なしで空白を挿入
                text += txtList[i] + " ";
            }

            return text;
        }

        private string ToSafeArgumentText(string txt)
        {
            // Turns every double quote inside the value into a single quote, then wraps the whole
            // value in double quotes. For example, a b"c becomes "a b'c", so a value containing
            // spaces stays one argument. A null value throws, and each caller's catch then reports
            // Failed.
            return "\"" + txt.Replace("\"", "'") + "\"";
        }
    }
}
