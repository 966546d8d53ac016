/*
 * Sends each agent API call as a JSON request over a local named pipe to a separate agent process,
 * and turns the JSON reply into a typed response. Every public method builds its request object,
 * serializes it, hands it to Send and deserializes the reply. Send keeps static state shared by
 * all calls: a flag that makes the very first call probe the pipe, and a timeout override read
 * once from the user config file. No public method returns null or throws. On any failure it logs
 * and returns a newly constructed response.
 */
using System; 
using System.IO; 
using System.IO.Pipes; 
using System.Net; 
using System.Security.Principal; 
using System.Runtime.Versioning; 
using Newtonsoft.Json; 
using CommonUtil; 
using NorneTia.Model.Api; 


namespace NorneTia
{
    /// <summary>
    /// Marked Windows-only, so the platform analyzer flags callers that may run elsewhere. Every
    /// member is static, so the first-call pipe probe and the cached timeout apply once per
    /// process, not per caller.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class AgentClient
    {
        /// <summary>
        /// エージェント接続
        /// </summary>
        public static ResponseIsAgentPipeAvailable IsAgentPipeAvailable()
        {
            // Send uses this call as its probe on the first pipe use. Because it goes through Send
            // itself, Send must clear its first-call flag before calling here. The connect timeout
            // is a fixed 30000 ms unless the config override is positive.
            try
            {
                string content = JsonConvert.SerializeObject(new RequestIsAgentPipeAvailable());
                // A false result covers a connect timeout, a pipe I/O error and a failed
                // first-call probe. In each case the else branch logs and the method falls through
                // to a default response, whose StatusCode Send compares with OK.
                if (Send(content, 30000, out string response))
                {
                    ResponseIsAgentPipeAvailable responseData = JsonConvert.DeserializeObject<ResponseIsAgentPipeAvailable>(response);
                    // JsonConvert yields null for a reply of the literal null or an empty string,
                    // for example when the agent closes the pipe without writing. A default object
                    // is returned instead, so callers never have to check for null.
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponseIsAgentPipeAvailable is null.");
                        return new ResponseIsAgentPipeAvailable();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                // Malformed JSON from the agent throws inside DeserializeObject and is caught
                // here, so a bad reply looks the same to the caller as no reply.
                SystemLog.WriteError(exception);
            }
            return new ResponseIsAgentPipeAvailable();
        }

        /// <summary>
        /// インターネット接続チェック
        /// </summary>
        public static ResponseIsInternetAvailable IsInternetAvailable()
        {
            // Same request/response pattern with a 3000 ms connect timeout, a tenth of the probe's
            // 30000 ms. A positive config override replaces both values.
            try
            {
                string content = JsonConvert.SerializeObject(new RequestIsInternetAvailable());
                if (Send(content, 3000, out string response))
                {
                    ResponseIsInternetAvailable responseData = JsonConvert.DeserializeObject<ResponseIsInternetAvailable>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponseIsInternetAvailable is null.");
                        return new ResponseIsInternetAvailable();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponseIsInternetAvailable();
        }

        /// <summary>
        /// 生存確認
        /// </summary>
        public static ResponsePing Ping(string serverUrl)
        {
            try
            {
                // The server URL is not contacted from this process. It only travels inside the
                // serialized request to the agent.
                RequestPing request = new()
                {
                    ServerUrl = serverUrl,
                };
                string content = JsonConvert.SerializeObject(request);
                // Const.Timeout is the caller-side connect timeout shared by every server-facing
                // method below. It is still overridden by a positive config value in Send.
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponsePing responseData = JsonConvert.DeserializeObject<ResponsePing>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponsePing is null.");
                        return new ResponsePing();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponsePing();
        }

        /// <summary>
        /// ランタイムアクセストークン発行
        /// </summary>
        public static ResponsePostRuntimeAccessToken PostRuntimeAccessToken(string email, string password, string serverUrl)
        {
            try
            {
                // The email is sent in the User field and the password as given, both inside the
                // JSON line written to the pipe.
                RequestPostRuntimeAccessToken request = new()
                {
                    ServerUrl = serverUrl,
                    User = email,
                    Password = password,
                };
                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponsePostRuntimeAccessToken responseData = JsonConvert.DeserializeObject<ResponsePostRuntimeAccessToken>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponsePostRuntimeAccessToken is null.");
                        return new ResponsePostRuntimeAccessToken();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponsePostRuntimeAccessToken();
        }

        /// <summary>
        /// ランタイムアクセストークンリフレッシュ
        /// </summary>
        public static ResponsePostRuntimeAccessTokenRefresh PostRuntimeAccessTokenRefresh(string userId, string refreshToken, string serverUrl)
        {
            try
            {
                // userId arrives as a string and is converted by ParseUtil.StrToInt, so the
                // request carries a number. What non-numeric input becomes depends on that helper.
                RequestPostRuntimeAccessTokenRefresh request = new()
                {
                    ServerUrl = serverUrl,
                    UserId = CommonUtil.ParseUtil.StrToInt(userId),
                    RefreshToken = refreshToken,
                };
                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponsePostRuntimeAccessTokenRefresh responseData = JsonConvert.DeserializeObject<ResponsePostRuntimeAccessTokenRefresh>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponsePostRuntimeAccessTokenRefresh is null.");
                        return new ResponsePostRuntimeAccessTokenRefresh();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponsePostRuntimeAccessTokenRefresh();
        }

        /// <summary>
        /// ランタイムユーザー情報取得
        /// </summary>
        public static ResponseGetRuntimeUser GetRuntimeUser(string accessToken, string serverUrl)
        {
            try
            {
                RequestGetRuntimeUser request = new()
                {
                    ServerUrl = serverUrl,
                    AccessToken = accessToken,
                };
                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponseGetRuntimeUser responseData = JsonConvert.DeserializeObject<ResponseGetRuntimeUser>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponseGetRuntimeUser is null.");
                        return new ResponseGetRuntimeUser();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponseGetRuntimeUser();
        }

        /// <summary>
        /// ランタイムライセンストークン発行
        /// </summary>
        public static ResponsePostRuntimeLicenseToken PostRuntimeLicenseToken(string accessToken, string developerKey, string applicationId, string deviceKey, string licenseType, bool isFailureLogging, string serverUrl)
        {
            try
            {
                // Request-level fields (ServerUrl, AccessToken) sit beside a nested Body holding
                // the license parameters. applicationId is converted with StrToInt, as userId is
                // in the refresh call.
                RequestPostRuntimeLicenseToken request = new()
                {
                    ServerUrl = serverUrl,
                    AccessToken = accessToken,
                    Body = new RequestPostRuntimeLicenseTokenBody
                    {
                        DeveloperKey = developerKey,
                        ApplicationId = CommonUtil.ParseUtil.StrToInt(applicationId),
                        DeviceKey = deviceKey,
                        LicenseType = licenseType,
                        IsFailureLogging = isFailureLogging,
                    }
                };
                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponsePostRuntimeLicenseToken responseData = JsonConvert.DeserializeObject<ResponsePostRuntimeLicenseToken>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponsePostRuntimeLicenseToken is null.");
                        return new ResponsePostRuntimeLicenseToken();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponsePostRuntimeLicenseToken();
        }

        /// <summary>
        /// ランタイムライセンストークン返却
        /// </summary>
        public static ResponseDeleteRuntimeLicenseToken DeleteRuntimeLicenseToken(string licenseToken, string serverUrl)
        {
            try
            {
                // Only the license token and server URL are sent here, with no access token,
                // unlike the license-issuing call.
                RequestDeleteRuntimeLicenseToken request = new()
                {
                    ServerUrl = serverUrl,
                    LicenseToken = licenseToken,
                };

                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponseDeleteRuntimeLicenseToken responseData = JsonConvert.DeserializeObject<ResponseDeleteRuntimeLicenseToken>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponseDeleteRuntimeLicenseToken is null.");
                        return new ResponseDeleteRuntimeLicenseToken();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponseDeleteRuntimeLicenseToken();
        }

        /// <summary>
        /// ランタイムライセンストークン貸出
        /// </summary>
        public static ResponsePostRuntimeLicenseTokenBorrow PostRuntimeLicenseTokenBorrow(string licenseToken, DateTime borrowEndAt, string serverUrl)
        {
            try
            {
                // borrowEndAt is turned into text by ParseUtil.DateTimeToStr, so the agent
                // receives that helper's format rather than Newtonsoft's default DateTime
                // serialization.
                RequestPostRuntimeLicenseTokenBorrow request = new()
                {
                    ServerUrl = serverUrl,
                    LicenseToken = licenseToken,
                    Body = new RequestPostRuntimeLicenseTokenBorrowBody()
                    {
                        BorrowEndAt = CommonUtil.ParseUtil.DateTimeToStr(borrowEndAt),
                    }
                };
                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponsePostRuntimeLicenseTokenBorrow responseData = JsonConvert.DeserializeObject<ResponsePostRuntimeLicenseTokenBorrow>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponsePostRuntimeLicenseTokenBorrow is null.");
                        return new ResponsePostRuntimeLicenseTokenBorrow();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponsePostRuntimeLicenseTokenBorrow();
        }

        /// <summary>
        /// ランタイムライセンストークン貸出返却
        /// </summary>
        public static ResponseDeleteRuntimeLicenseTokenBorrow DeleteRuntimeLicenseTokenBorrow(string licenseToken, string serverUrl)
        {
            try
            {
                RequestDeleteRuntimeLicenseTokenBorrow request = new()
                {
                    ServerUrl = serverUrl,
                    LicenseToken = licenseToken,
                };
                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponseDeleteRuntimeLicenseTokenBorrow responseData = JsonConvert.DeserializeObject<ResponseDeleteRuntimeLicenseTokenBorrow>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponseDeleteRuntimeLicenseTokenBorrow is null.");
                        return new ResponseDeleteRuntimeLicenseTokenBorrow();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponseDeleteRuntimeLicenseTokenBorrow();
        }

        /// <summary>
        /// ランタイムライセンストークン情報取得
        /// </summary>
        public static ResponseGetRuntimeLicenseToken GetRuntimeLicenseToken(string licenseToken, string serverUrl)
        {
            try
            {
                RequestGetRuntimeLicenseToken request = new()
                {
                    ServerUrl = serverUrl,
                    LicenseToken = licenseToken,
                };
                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponseGetRuntimeLicenseToken responseData = JsonConvert.DeserializeObject<ResponseGetRuntimeLicenseToken>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponseGetRuntimeLicenseToken is null.");
                        return new ResponseGetRuntimeLicenseToken();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponseGetRuntimeLicenseToken();
        }

        /// <summary>
        /// 最新バージョン情報取得
        /// </summary>
        public static ResponseGetLatestVersion GetLatestVersion(string applicationId, string serverUrl)
        {
            try
            {
                // applicationId is passed through as a string here, while the license-token and
                // usage-log calls convert it to int first.
                RequestGetLatestVersion request = new()
                {
                    ServerUrl = serverUrl,
                    ApplicationId = applicationId
                };
                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponseGetLatestVersion responseData = JsonConvert.DeserializeObject<ResponseGetLatestVersion>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponseGetLatestVersion is null.");
                        return new ResponseGetLatestVersion();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponseGetLatestVersion();
        }

        /// <summary>
        /// ライセンス利用監視ログ登録
        /// </summary>
        public static ResponsePostRuntimeMonitoringUsageLog PostRuntimeMonitoringUsageLog(string accessToken, string licenseToken, string userId, string applicationId, string tokenStartAt, string tokenEndAt, string serverUrl)
        {
            try
            {
                // licenseToken is placed both at request level and inside Body. userId and
                // applicationId go through StrToInt, while the start and end times pass through as
                // the strings given.
                RequestPostRuntimeMonitoringUsageLog request = new()
                {
                    ServerUrl = serverUrl,
                    AccessToken = accessToken,
                    LicenseToken = licenseToken,
                    Body = new RequestPostRuntimeMonitoringUsageLogBody()
                    {
                        LicenseToken = licenseToken,
                        UserId = CommonUtil.ParseUtil.StrToInt(userId),
                        ApplicationId = CommonUtil.ParseUtil.StrToInt(applicationId),
                        TokenStartAt = tokenStartAt,
                        TokenEndAt = tokenEndAt,
                    }
                };
                string content = JsonConvert.SerializeObject(request);
                if (Send(content, Const.Timeout, out string response))
                {
                    ResponsePostRuntimeMonitoringUsageLog responseData = JsonConvert.DeserializeObject<ResponsePostRuntimeMonitoringUsageLog>(response);
                    if (responseData == null)
                    {
                        SystemLog.WriteError("ResponsePostRuntimeMonitoringUsageLog is null.");
                        return new ResponsePostRuntimeMonitoringUsageLog();
                    }
                    return responseData;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
            return new ResponsePostRuntimeMonitoringUsageLog();
        }

        /// <summary>
        /// 送信
        /// </summary>
        private static bool Send(string jsonStr, int timeout, out string response)
        {
            // Set first so that every false return below leaves an empty string in the out
            // parameter, never null.
            response = string.Empty;
            if (_firstAgentConnect)
            {
                // Cleared before the probe because IsAgentPipeAvailable calls Send; without this,
                // the probe would re-enter this branch endlessly. It also means the probe runs
                // once per process. If it fails, this call returns false without sending its own
                // request, and every later call skips the check and tries the pipe directly.
                _firstAgentConnect = false;
                // The nested call runs the full pipe path below with 30000 ms or the config
                // override. Its default response on failure is what makes this comparison fail.
                if (IsAgentPipeAvailable().StatusCode == HttpStatusCode.OK)
                {
                    SystemLog.WriteInfo("Agent Connect Success");
                }
                else
                {
                    // Separates two failures for the log: no agent process found by
                    // ProcessUtil.Exist, or a process found whose pipe did not answer. Both return
                    // false.
                    if (!ProcessUtil.Exist(ProcessName.Agent, ModuleName.Agent))
                    {
                        SystemLog.WriteError("Agent Process not worked");
                        return false;
                    }
                    SystemLog.WriteError("Agent Pipe not worked");
                    return false;
                }
            }
            using NamedPipeClientStream pipeClient = new(".", Const.AgentServerID, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation);
            try
            {
                // -1 means not read yet, so the config file is read on the first pipe call only. A
                // read error stores 0, so a broken file is not retried. A negative value in the
                // file keeps _timeout below zero, so the file is read again on the next call.
                if (_timeout < 0)
                {
                    try
                    {
                        IniFile ini = new(Const.UserConfigFile, null, true);
                        // The default 0 means no override when the key is missing.
                        _timeout = ini.GetValue(Const.SecSystem, Const.PipeClientStreamTimeOut, 0);
                    }
                    catch (Exception exception)
                    {
                        SystemLog.WriteError(exception);
                        _timeout = 0;
                    }
                }
                // Only a positive value overrides the caller's timeout. For example, 5000 in the
                // config turns both IsInternetAvailable's 3000 and the probe's 30000 into 5000,
                // while 0 leaves each caller's own value.
                if (_timeout > 0)
                {
                    timeout = _timeout;
                }
                // Waits up to timeout milliseconds for the server end of the pipe and throws
                // TimeoutException when it expires. The catch below turns that into false.
                pipeClient.Connect(timeout);
                var writer = new StreamWriter(pipeClient);
                var reader = new StreamReader(pipeClient);
                // Without AutoFlush, the request could stay in the writer's buffer while ReadToEnd
                // waits for a reply, and neither side would move.
                writer.AutoFlush = true;
                // The request goes out as one line: Trim drops whitespace at the edges, and
                // WriteLine appends a line terminator after the JSON.
                writer.WriteLine(jsonStr.Trim());
                // ReadToEnd returns only once the agent closes its end, so the agent must write
                // its whole reply and then close for this call to finish. If it closes without
                // writing, the result is an empty string, which later deserializes to null.
                response = reader.ReadToEnd();
                return true;
            }
            catch(Exception exception)
            {
                // Any connect or I/O exception ends here, leaving response empty. Callers see only
                // false and log "No response.".
                SystemLog.WriteError(exception);
                return false;
            }
        }
        /// <summary>
        /// Read and cleared only in Send. After the first pipe call it stays false for the life of
        /// the process.
        /// </summary>
        private static bool _firstAgentConnect = true;
        /// <summary>
        /// Cached pipe connect timeout in milliseconds: -1 means unread, 0 or less means no
        /// override, and any positive value replaces every caller's timeout.
        /// </summary>
        private static int _timeout = -1;
    }
}
