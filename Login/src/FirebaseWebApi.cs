/*
 * Exchanges a custom token for sign-in data over HTTP, posting either to the configured server's
 * own endpoint or to the public Identity Toolkit endpoint, depending on UseAuthPribedexDomain.
 * Setup reads the timeout and that switch from the user config file into shared static properties,
 * so it must run before SignInWithCustomToken for them to take effect. Each sign-in builds its own
 * HttpClient, with a proxy from settings when one is enabled, and posts synchronously. Failures
 * inside the request are logged and turned into a status code rather than thrown, and transport
 * errors without an HTTP status are mapped to the closest HTTP code.
 */
using TaltaTia;
using NorneTia;
using NorneTia.Model.Api;
using CommonUtil;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;

namespace Login
{
    /// <summary>
    /// firebaseに対するアクセスを集約するクラス
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class FirebaseWebApi
    {
        /// <summary>
        /// タイムアウトする時間（ミリ秒）
        /// </summary>
        public static int ServerTimeout { get; set; } = 10 * 1000;
        /// <summary>
        /// 多重時のコネクション数
        /// </summary>
        public static int ConnectionLimit { get; set; } = 10;
        /// <summary>
        /// Brite独自認証の有効可否
        /// </summary>
        public static bool UseAuthPribedexDomain { get; set; } = true;

        /// <summary>
        /// Firebase認証情報より各システム情報を取得する
        /// </summary>
        public static void Setup()
        {
            // Any failure reading the config is logged and leaves the defaults in place: ten
            // seconds, and the own-domain endpoint on.
            try
            {
                var ini = new IniFile(Const.UserConfigFile);
                // A missing, zero or negative value keeps the current timeout; a positive value is
                // in milliseconds and becomes the HttpClient timeout.
                int timeout = ini.GetValue(Const.SecSystem, Const.PipeClientStreamTimeOut, 0);
                if (timeout > 0)
                {
                    ServerTimeout = timeout;
                }
                // Only the text "false", in any letter case, switches the own-domain endpoint off,
                // and nothing in Setup switches it back on.
                if (ini.GetValue(Const.SecSystem, Const.UseAuthPribedexDomain, "").ToLower() == "false")
                {
                    UseAuthPribedexDomain = false;
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// カスタムトークン情報より、情報を取得する
        /// </summary>
        /// <param name="customToken">カスタムトークン</param>
        /// <param name="firebaseApiKey">firebaseApiKeyの値</param>
        /// <param name="pribedexServerUrl">サーバーのURL</param>
        public static ResponseSignInWithCustomToken SignInWithCustomToken(string customToken, string firebaseApiKey, string pribedexServerUrl)
        {
            // The response is always returned. On failure only StatusCode is set here, so callers
            // must check it before using Body.
            var response = new ResponseSignInWithCustomToken();
            string url = UseAuthPribedexDomain
                ? $"{pribedexServerUrl}/runtime/custom-token/access-token"
                : "https://identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken";

            // This is called before the try, so only WebException is absorbed inside
            // SettingsProxy; any other exception from reading proxy settings reaches the caller.
            var webProxy = SettingsProxy(url);
            try
            {
                // The API key goes in the query string for both endpoints.
                string uri = $"{url}?key={firebaseApiKey}";
                string body = "{\"token\": \"" + customToken + "\", \"returnSecureToken\": true}";

                // A new handler and client are made per call and disposed when the method returns.
                // DefaultProxyCredentials supplies the logged-on user's credentials to any proxy
                // that asks for them.
                using var httpClientHandler = new HttpClientHandler();
                httpClientHandler.MaxConnectionsPerServer = ConnectionLimit;
                httpClientHandler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;

                // Without an enabled proxy from settings, the handler keeps its default proxy
                // behaviour.
                if (webProxy is not null)
                {
                    httpClientHandler.Proxy = webProxy;
                }

                using var httpClient = new HttpClient(httpClientHandler);
                httpClient.Timeout = TimeSpan.FromMilliseconds(ServerTimeout);

                var content = new StringContent(body, Encoding.UTF8, "application/json");

                // Blocking on the async calls makes this method synchronous, so a caller waits up
                // to ServerTimeout.
                var httpResponse = httpClient.PostAsync(uri, content).GetAwaiter().GetResult();
                var strResponse = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // The body is parsed whatever the status, so error replies are deserialized too,
                // and StatusCode is what tells the caller whether sign-in worked.
                response.Body = JsonConvert.DeserializeObject<ResponseSignInWithCustomTokenBody>(strResponse);
                response.StatusCode = httpResponse.StatusCode;
            }
            catch (HttpRequestException ex)
            {
                SystemLog.WriteError(ex);
                response.StatusCode = HttpRequestExceptionErrorCode(ex);
            }
            catch (AggregateException ex)
            {
                SystemLog.WriteError(ex);
                // Each inner exception and one nested level below it are logged, since the
                // aggregate's own message hides their types.
                foreach (var innerEx in ex.InnerExceptions)
                {
                    SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                    if (innerEx.InnerException != null)
                    {
                        SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                    }
                }
                response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its own timeout as TaskCanceledException, which is recorded
                // as 408.
                SystemLog.WriteError(ex);
                response.StatusCode = System.Net.HttpStatusCode.RequestTimeout;
            }
            catch (System.Exception ex)
            {
                SystemLog.WriteError(ex);
                response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            }
            return response;
        }

        /// <summary>
        /// プロキシ設定情報を取得する
        /// </summary>
        /// <param name="url">使用する接続先URL</param>
        /// <returns>LAN設定情報</returns>
        static WebProxy? SettingsProxy(string url)
        {
            // Returns null when proxy data is missing or disabled, or when reading it throws
            // WebException.
            WebProxy? webProxy = null;
            try
            {
                var proxyData = TaltaTia.DraleTra.ReadProxyData();
                if (proxyData is not null && proxyData.IsEnabled)
                {
                    webProxy = TaltaTia.DraleTra.GetProxy();
                    // With no proxy user name configured, the proxy is authenticated with the
                    // current Windows account's credentials.
                    if (webProxy is not null && string.IsNullOrEmpty(proxyData.User))
                    {
                        webProxy.UseDefaultCredentials = true;
                    }
                }
            }
            catch (WebException ex)
            {
                SystemLog.WriteError(ex);
            }
            return webProxy;
        }

        /// <summary>
        /// The server's own status is used when the exception carries one; otherwise the transport
        /// error kind picks a code. For example, a DNS failure gives NameResolutionError and so
        /// 404, and a failed connection gives ConnectionError and so 503.
        /// </summary>
        static HttpStatusCode HttpRequestExceptionErrorCode(HttpRequestException hre)
        {
            if (hre.StatusCode.HasValue)
            {
                return hre.StatusCode.Value;
            }
            else
            {
                // The error kind is logged because the mapped status code loses that detail.
                SystemLog.WriteError($"HttpRequestException Error: {hre.HttpRequestError}");

                //https://learn.microsoft.com/en-us/dotnet/api/system.net.http.httprequesterror?view=net-8.0
                return hre.HttpRequestError switch
                {
                    HttpRequestError.Unknown => HttpStatusCode.InternalServerError,
                    HttpRequestError.NameResolutionError => HttpStatusCode.NotFound,
                    HttpRequestError.ConnectionError => HttpStatusCode.ServiceUnavailable,
                    HttpRequestError.SecureConnectionError => HttpStatusCode.Forbidden,
                    HttpRequestError.HttpProtocolError => HttpStatusCode.BadGateway,
                    HttpRequestError.ExtendedConnectNotSupported => HttpStatusCode.NotImplemented,
                    HttpRequestError.VersionNegotiationError => HttpStatusCode.HttpVersionNotSupported,
                    HttpRequestError.UserAuthenticationError => HttpStatusCode.Unauthorized,
                    HttpRequestError.ProxyTunnelError => HttpStatusCode.ProxyAuthenticationRequired,
                    HttpRequestError.InvalidResponse => HttpStatusCode.BadRequest,
                    HttpRequestError.ResponseEnded => HttpStatusCode.RequestTimeout,
                    _ => HttpStatusCode.InternalServerError
                };
            }
        }
    }
}
