/*
 * Wraps the agent's HTTP calls to connectivity-check endpoints and to a licensing server's
 * /runtime API, turning each call and its failures into an HTTP status code. Setup reads a
 * positive timeout override from the user INI file into ServerTimeout. Each request method builds
 * its own handler and client, routes it through the proxy from SettingsProxy, blocks on the async
 * call, and fills a response object with the server's status and, for most endpoints, a
 * JSON-deserialized body. Exceptions are logged through SystemLog and turned into a status code,
 * so the server methods normally return a result instead of throwing. The exception is
 * SettingsProxy, which runs outside each try block.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using DraleTra;
using TaltaTia;
using NorneTia;
using NorneTia.Model.Api;
using Newtonsoft.Json;

namespace Agent.ApiClient;

/// <summary>
/// The platform attribute marks the whole class as Windows-only for the platform-compatibility
/// analyzer, so calls from code not marked for Windows produce warnings.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WebApi
{
    /// <summary>
    /// Timeout for server API calls in milliseconds, read by the /runtime methods when they build
    /// their client. The default is 10000 ms, and the borrow and usage-log calls double it to 20000
    /// ms. Ping and the two connectivity checks use their own fixed values and ignore it.
    /// </summary>
    public static int ServerTimeout { get; set; } = 10000;
    /// <summary>
    /// Copied into MaxConnectionsPerServer on every handler. Each call creates a new handler, so
    /// the cap applies within one call's handler and not across calls.
    /// </summary>
    public static int ConnectionLimit { get; set; } = 10;

    /// <summary>
    /// Only affects requests made after it runs, because each method reads ServerTimeout when it
    /// creates its client. The setter is public, so later code can still overwrite the value.
    /// </summary>
    public static void Setup()
    {
        try
        {
            var ini = new CommonUtil.IniFile(Const.UserConfigFile);
            // A missing key yields the default 0, which the positivity check below treats as "no
            // override".
            var timeout = ini.GetValue(Const.SecSystem, Const.PipeClientStreamTimeOut, 0);
            // Zero or negative values are ignored, so ServerTimeout keeps its previous value
            // (10000 ms unless already changed). A configured 5000 gives a 5-second server
            // timeout.
            if (timeout > 0)
            {
                ServerTimeout = timeout;
            }
        }
        catch (Exception ex)
        {
            // A failure reading the INI file is logged and swallowed, leaving the earlier timeout
            // in place.
            SystemLog.WriteError(ex);
        }
    }

    /// <summary>
    /// Googleへの疎通確認
    /// </summary>
    /// <returns></returns>
    public static bool IsConnectToGoogle()
    {
        // The proxy is resolved before the try block, so any exception from SettingsProxy other
        // than WebException propagates out of this method instead of becoming false.
        var proxy = SettingsProxy("http://clients3.google.com/generate_204");
        
        bool isReachable = false;
        try
        {
            // A fresh handler per call means a new connection pool and a fresh proxy lookup each
            // time. The using declarations dispose the client and handler when the method returns.
            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            // The logged-on Windows user's credentials are offered to whatever proxy the handler
            // ends up using, whether set below or taken from the system default when SettingsProxy
            // returns null.
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                // With no proxy assigned, the handler keeps its default behaviour and uses the
                // system proxy settings.
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            // A one-second limit keeps the check fast. A timeout surfaces as a cancellation
            // exception, which falls through to the general catch and yields false.
            client.Timeout = TimeSpan.FromSeconds(1);
            string url = "http://clients3.google.com/generate_204";
            // GetAwaiter().GetResult() rethrows the task's original exception rather than an
            // AggregateException, so network failures here reach the HttpRequestException block
            // directly.
            HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
            
            // Success: HTTP 204 No Content
            isReachable = response.StatusCode == HttpStatusCode.NoContent;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            // Called only so the mapped error kind gets logged; the returned status code is
            // discarded and the result stays false.
            HttpRequestExceptionErrorCode(ex);
            isReachable = false;
        }
        catch (AggregateException aex)
        {
            // Each inner exception and one level of its inner exception are logged, because the
            // outer message alone rarely names the network cause.
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            isReachable = false;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            isReachable = false;
        }

        return isReachable;
    }

    /// <summary>
    /// Microsoftへの疎通確認
    /// </summary>
    /// <returns></returns>
    public static bool IsConnectToMicrosoft()
    {
        // The proxy lookup sits outside the try block, as in the Google check, so unexpected
        // exceptions from it escape to the caller.
        var proxy = SettingsProxy("http://www.msftconnecttest.com/connecttest.txt");

        bool isReachable = false;
        try
        {
            string url = "http://www.msftconnecttest.com/connecttest.txt";
            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            // Same one-second budget as the Google check, written in milliseconds.
            client.Timeout = TimeSpan.FromMilliseconds(1000);
            // Blocking on .Result means failures arrive wrapped in AggregateException and are
            // handled in that block rather than in the HttpRequestException one.
            HttpResponseMessage response = client.GetAsync(url).Result;
            // レスポンスが成功した場合、期待されるレスポンスを確認
            if (response.IsSuccessStatusCode)
            {
                // hello-extension { } で HTTP200 が返ってくる場合があるので、
                // レスポンスが空でないこと、また期待される文字列を含むか確認
                string content = response.Content.ReadAsStringAsync().Result;
                // Only a body that equals the expected text, ignoring case, counts. For example
                // "microsoft connect test" passes, but the same text followed by a newline, or an
                // empty body, gives false.
                isReachable = StringComparer.OrdinalIgnoreCase.Equals(content, "Microsoft Connect Test");
            }
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            HttpRequestExceptionErrorCode(ex);
            isReachable = false;
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            isReachable = false;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            isReachable = false;
        }

        return isReachable;
    }

    /// <summary>
    /// サーバへの疎通確認
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponsePing Ping(RequestPing request)
    {
        ResponsePing result = new ResponsePing();
        // Ping skips ServerTimeout and uses a fixed 3000 ms limit, so a slow but working server
        // can still look unreachable.
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            // ServerUrl is joined as given, so a trailing slash in it produces a double slash
            // before "runtime".
            var url = $"{request.ServerUrl}/runtime/ping";
            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMilliseconds(3000);
            HttpResponseMessage responseMessage = client.GetAsync(url).Result;

            // The server's status is copied into the result whether or not it is a success code.
            // The caller decides what counts as reachable.
            if (responseMessage.IsSuccessStatusCode)
            {
                result.StatusCode = responseMessage.StatusCode;
            }
            else
            {
                result.StatusCode = responseMessage.StatusCode;
            }
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            // This block turns a client-side network error into a synthetic status code through
            // the mapping helper. In this method and the ones below it is normally not reached,
            // because blocking on .Result wraps failures in AggregateException.
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            // Any wrapped failure, including timeouts and DNS or connection errors, is reported as
            // 500, indistinguishable from a real server error by code alone.
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// [POST]/runtime/access-tokenからAccessToken発行
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponsePostRuntimeAccessToken PostRuntimeAccessToken(RequestPostRuntimeAccessToken request)
    {
        // Requests an access token with the user's email and password as a form-encoded POST body.
        ResponsePostRuntimeAccessToken result = new ResponsePostRuntimeAccessToken();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            //	get AccessToken API
            var url = $"{request.ServerUrl}/runtime/access-token";

            // User and password are percent-encoded so characters such as "&" or "=" cannot split
            // or inject form fields in the body built below.
            var user = CommonUtil.ParseUtil.ToPercentEncoding(request.User);
            var password = CommonUtil.ParseUtil.ToPercentEncoding(request.Password);
            // The refresh lifetime is a fixed literal sent in refresh_expires_in with every login;
            // it is not configurable here.
            var expires = CommonUtil.ParseUtil.ToPercentEncoding("604800");
            string postData = $"email={user}&password={password}&refresh_expires_in={expires}";
            byte[] byteData = Encoding.UTF8.GetBytes(postData);

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout);
            // The body is sent as raw bytes, with the form content type set explicitly below so
            // the server parses it as URL-encoded fields.
            var content = new ByteArrayContent(byteData);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            HttpResponseMessage responseMessage = client.PostAsync(url, content).Result;
            var responseBody = responseMessage.Content.ReadAsStringAsync().Result;
            // The body is deserialized whatever the status, so error responses are also parsed
            // into the token body type. If the body is not valid JSON, the exception jumps to the
            // general catch before StatusCode is assigned, and the caller sees 500 instead of the
            // server's code.
            result.Body = JsonConvert.DeserializeObject<ResponsePostRuntimeAccessTokenBody>(responseBody);
            // StatusCode is set last, so a non-default value that is not a mapped error code means
            // the whole exchange, including parsing, succeeded.
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            // .Result wraps any failure of the awaited task in AggregateException, including
            // timeouts and connection errors. Those failures arrive here and are reported as 500,
            // not through the mapping in HttpRequestExceptionErrorCode.
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }
    /// <summary>
    /// [POST]/runtime/access-token/refreshからAccessTokenを更新する
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponsePostRuntimeAccessTokenRefresh PostRuntimeAccessTokenRefresh(RequestPostRuntimeAccessTokenRefresh request)
    {
        // Exchanges a refresh token for a new access token, with the same blocking, parsing and
        // error handling as the login call.
        ResponsePostRuntimeAccessTokenRefresh result = new ResponsePostRuntimeAccessTokenRefresh();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            var url = $"{request.ServerUrl}/runtime/access-token/refresh";
            
            // Only the refresh token is percent-encoded; UserId is inserted as formatted, so a
            // value containing "&" or "=" would change the form fields.
            var postData = $"userId={request.UserId}&refresh_token={CommonUtil.ParseUtil.ToPercentEncoding(request.RefreshToken)}";
            byte[] byteData = Encoding.UTF8.GetBytes(postData);

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            // Uses the configurable ServerTimeout, unlike Ping's fixed limit.
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout);
            var content = new ByteArrayContent(byteData);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            HttpResponseMessage responseMessage = client.PostAsync(url, content).Result;
            var responseBody = responseMessage.Content.ReadAsStringAsync().Result;
            result.Body = JsonConvert.DeserializeObject<ResponsePostRuntimeAccessTokenRefreshBody>(responseBody);
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// [GET]/runtime/userからユーザー情報を取得する
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponseGetRuntimeUser GetRuntimeUser(RequestGetRuntimeUser request)
    {
        // Fetches the user's record with the access token; the body is deserialized before the
        // status is stored, as in the token calls.
        var result = new ResponseGetRuntimeUser();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            var url = $"{request.ServerUrl}/runtime/user";

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout);
            // The access token is sent exactly as passed in, with no scheme prefix added here, so
            // the caller supplies whatever form the server expects. A value the header parser
            // rejects throws, which the general catch turns into 500.
            client.DefaultRequestHeaders.Add("Authorization", request.AccessToken);
            HttpResponseMessage responseMessage = client.GetAsync(url).Result;

            var responseBody = responseMessage.Content.ReadAsStringAsync().Result;
            // Error responses are also deserialized into the user body type, so callers should
            // check StatusCode before trusting Body.
            result.Body = JsonConvert.DeserializeObject<ResponseGetRuntimeUserBody>(responseBody);
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// [POST]/runtime/license-tokenからLicenseTokenを発行する
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponsePostRuntimeLicenseToken PostRuntimeLicenseToken(RequestPostRuntimeLicenseToken request)
    {
        // Issues a license token: the request body is serialized to JSON and sent with the
        // caller's access token.
        ResponsePostRuntimeLicenseToken result = new ResponsePostRuntimeLicenseToken();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            var url = $"{request.ServerUrl}/runtime/license-token";
            // Json.NET serializes request.Body with default settings, so property names follow the
            // model's own names or attributes.
            string resultString = JsonConvert.SerializeObject(request.Body);
            byte[] dataStream = Encoding.UTF8.GetBytes(resultString);

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout);
            // This endpoint authenticates with the access token; the delete, borrow and get
            // license-token calls send a licenseToken header instead.
            client.DefaultRequestHeaders.Add("Authorization", request.AccessToken);
            var content = new ByteArrayContent(dataStream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            HttpResponseMessage responseMessage = client.PostAsync(url, content).Result;
            var responseBody = responseMessage.Content.ReadAsStringAsync().Result;
            result.Body = JsonConvert.DeserializeObject<ResponsePostRuntimeLicenseTokenBody>(responseBody);
            // The result carries both the parsed body and the status, and a parse failure again
            // leaves the status at 500.
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// [DELETE]/runtime/license-tokenからLicenseTokenを削除する
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponseDeleteRuntimeLicenseToken DeleteRuntimeLicenseToken(RequestDeleteRuntimeLicenseToken request)
    {
        // Releases a license token on the same path the POST uses, identifying it through the
        // licenseToken header rather than a body.
        var result = new ResponseDeleteRuntimeLicenseToken();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            var url = $"{request.ServerUrl}/runtime/license-token";

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout);
            // "licenseToken" is a custom header name, added without validation of its value
            // format.
            client.DefaultRequestHeaders.Add("licenseToken", request.LicenseToken);
            HttpResponseMessage responseMessage = client.DeleteAsync(url).Result;
            // No response body is read; only the status code is reported back.
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// [POST]/runtime/license-token/borrowからLicenseTokenを借用する
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponsePostRuntimeLicenseTokenBorrow PostRuntimeLicenseTokenBorrow(RequestPostRuntimeLicenseTokenBorrow request)
    {
        // Borrows a license token, sending a JSON body and the current token in the licenseToken
        // header.
        ResponsePostRuntimeLicenseTokenBorrow result = new ResponsePostRuntimeLicenseTokenBorrow();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            var url = $"{request.ServerUrl}/runtime/license-token/borrow";
            string resultString = JsonConvert.SerializeObject(request.Body);
            byte[] dataStream = Encoding.UTF8.GetBytes(resultString);

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            // Borrow gets twice the server timeout, for example 2 × 10000 = 20000 ms with the
            // default.
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout * 2);
            client.DefaultRequestHeaders.Add("licenseToken", request.LicenseToken);
            var content = new ByteArrayContent(dataStream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            HttpResponseMessage responseMessage = client.PostAsync(url, content).Result;
            var responseBody = responseMessage.Content.ReadAsStringAsync().Result;
            // As with the other POSTs, the body is parsed before the status is stored, so
            // unreadable JSON turns into 500.
            result.Body = JsonConvert.DeserializeObject<ResponsePostRuntimeLicenseTokenBorrowBody>(responseBody);
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// [DELETE]/runtime/license-token/borrowからLicenseTokenを返却する
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponseDeleteRuntimeLicenseTokenBorrow DeleteRuntimeLicenseTokenBorrow(RequestDeleteRuntimeLicenseTokenBorrow request)
    {
        // Returns a borrowed token: a DELETE on the borrow path with the token in a header and no
        // request body.
        var result = new ResponseDeleteRuntimeLicenseTokenBorrow();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            var url = $"{request.ServerUrl}/runtime/license-token/borrow";

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            // Shares the doubled timeout with the borrow call.
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout * 2);
            client.DefaultRequestHeaders.Add("licenseToken", request.LicenseToken);
            HttpResponseMessage responseMessage = client.DeleteAsync(url).Result;
            // Only the status is recorded; whatever the server sends in the body is ignored.
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// [GET]/runtime/license-tokenからLicenseTokenを取得する
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponseGetRuntimeLicenseToken GetRuntimeLicenseToken(RequestGetRuntimeLicenseToken request)
    {
        // Reads the state of a license token, identified only by the licenseToken header, with no
        // access token attached.
        var result = new ResponseGetRuntimeLicenseToken();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            var url = $"{request.ServerUrl}/runtime/license-token";

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout);
            client.DefaultRequestHeaders.Add("licenseToken", request.LicenseToken);
            HttpResponseMessage responseMessage = client.GetAsync(url).Result;

            var responseBody = responseMessage.Content.ReadAsStringAsync().Result;
            // The body is parsed even on error statuses, so Body may hold an error payload mapped
            // onto the token body type.
            result.Body = JsonConvert.DeserializeObject<ResponseGetRuntimeLicenseTokenBody>(responseBody);
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// [GET]/runtime/applications/{applicationId}/latest-versionから最新のアプリケーションを取得する
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponseGetLatestVersion GetLatestVersion(RequestGetLatestVersion request)
    {
        // Asks for the latest version of an application; the request carries no authentication
        // header.
        var result = new ResponseGetLatestVersion();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            // ApplicationId is placed into the path unescaped, so characters such as "/" or "?" in
            // it would change the URL.
            var url = $"{request.ServerUrl}/runtime/applications/{request.ApplicationId}/latest-version";

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout);
            HttpResponseMessage responseMessage = client.GetAsync(url).Result;

            var responseBody = responseMessage.Content.ReadAsStringAsync().Result;
            // The response type named here differs from the method's own name, and its body is
            // deserialized before the status is stored, like the other GETs.
            result.Body = JsonConvert.DeserializeObject<ResponseGetRuntimeApplicationsLatestVersionBody>(responseBody);
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// [POST]/runtime/monitoring/usage-logに使用記録を送信する
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public static ResponsePostRuntimeMonitoringUsageLog PostRuntimeMonitoringUsageLog(RequestPostRuntimeMonitoringUsageLog request)
    {
        // Uploads usage records as JSON and reports only the resulting status.
        ResponsePostRuntimeMonitoringUsageLog result = new ResponsePostRuntimeMonitoringUsageLog();
        var proxy = SettingsProxy(request.ServerUrl);

        try
        {
            var url = $"{request.ServerUrl}/runtime/monitoring/usage-log";
            var body = JsonConvert.SerializeObject(request.Body);
            byte[] dataStream = Encoding.UTF8.GetBytes(body);

            using var handler = new HttpClientHandler();
            handler.MaxConnectionsPerServer = ConnectionLimit;
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            if (proxy != null)
            {
                handler.Proxy = proxy;
            }

            using var client = new HttpClient(handler);
            // Usage-log uploads also get the doubled timeout, 20000 ms by default.
            client.Timeout = TimeSpan.FromMilliseconds(ServerTimeout * 2);
            client.DefaultRequestHeaders.Add("licenseToken", request.LicenseToken);
            // This is the only call that sends both the license token and the access token.
            client.DefaultRequestHeaders.Add("Authorization", request.AccessToken);
            var content = new ByteArrayContent(dataStream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            HttpResponseMessage responseMessage = client.PostAsync(url, content).Result;
            // The response body is not read, so any detail the server returns with an error status
            // is lost.
            result.StatusCode = responseMessage.StatusCode;
        }
        catch (HttpRequestException ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpRequestExceptionErrorCode(ex);
        }
        catch (AggregateException aex)
        {
            SystemLog.WriteError(aex);
            foreach (var innerEx in aex.InnerExceptions)
            {
                SystemLog.WriteError($"Aggregate InnerException: {innerEx.GetType().FullName}: {innerEx.Message}");
                if (innerEx.InnerException != null)
                {
                    SystemLog.WriteError($"Nested InnerException: {innerEx.InnerException.GetType().FullName}: {innerEx.InnerException.Message}");
                }
            }
            result.StatusCode = HttpStatusCode.InternalServerError;
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
            result.StatusCode = HttpStatusCode.InternalServerError;
        }

        return result;
    }

    /// <summary>
    /// プロキシ設定
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    private static WebProxy? SettingsProxy(string url)
    {
        // Returns null when no proxy applies, and callers then leave the handler on its default
        // system proxy.
        WebProxy? settings = null;
        try
        {
            // The url argument plays no part in the lookup; the same stored proxy settings are
            // used for every destination.
            var proxyData = TaltaTia.DraleTra.ReadProxyData();
            // A missing or disabled configuration skips the proxy entirely, even if a proxy
            // address is stored.
            if (proxyData != null && proxyData.IsEnabled)
            {
                // GetProxy may still return null, and in that case nothing is changed and null is
                // returned.
                settings = TaltaTia.DraleTra.GetProxy();
                if (settings != null)
                {
                    // An empty user name means no explicit account is configured, so the proxy
                    // falls back to the current Windows user's credentials.
                    if (string.IsNullOrEmpty(proxyData.User))
                    {
                        // User, Passが空欄の場合
                        settings.UseDefaultCredentials = true;
                    }
                }
            }

        }
        catch (WebException ex)
        {
            // Only WebException is caught here. Any other exception from reading the settings
            // propagates to the calling method, outside its try block.
            SystemLog.WriteError(ex);
        }
        // A WebException thrown after GetProxy succeeded still returns the proxy already assigned
        // to settings.
        return settings;
    }

    /// <summary>
    /// Converts an HttpRequestException into a status code so callers see a single numeric result
    /// instead of exception types.
    /// </summary>
    private static HttpStatusCode HttpRequestExceptionErrorCode(HttpRequestException hre)
    {
        // A status is present when the exception came from a received response, for example
        // through EnsureSuccessStatusCode. That real code wins over the mapping below.
        if (hre.StatusCode.HasValue)
        {
            return hre.StatusCode.Value;
        }

        // The error kind is logged before mapping because the mapped code hides it. A DNS failure,
        // for instance, comes back as 404 and can't be told apart from a server's 404 by the code
        // alone.
        SystemLog.WriteError($"HttpRequestException Error: {hre.HttpRequestError}");

        // HttpRequestError を HttpStatusCode にマッピング
        return hre.HttpRequestError switch
        {
            HttpRequestError.Unknown => HttpStatusCode.InternalServerError, // 500 Internal Server Error
            HttpRequestError.NameResolutionError => HttpStatusCode.NotFound, // 404 Not Found
            HttpRequestError.ConnectionError => HttpStatusCode.ServiceUnavailable, // 503 Service Unavailable
            HttpRequestError.SecureConnectionError => HttpStatusCode.Forbidden, // 403 Forbidden
            HttpRequestError.HttpProtocolError => HttpStatusCode.BadGateway, // 502 Bad Gateway
            HttpRequestError.ExtendedConnectNotSupported => HttpStatusCode.NotImplemented, // 501 Not Implemented
            HttpRequestError.VersionNegotiationError => HttpStatusCode.HttpVersionNotSupported, // 505 HTTP Version Not Supported
            HttpRequestError.UserAuthenticationError => HttpStatusCode.Unauthorized, // 401 Unauthorized
            HttpRequestError.ProxyTunnelError => HttpStatusCode.ProxyAuthenticationRequired, // 407 Proxy Authentication Required
            HttpRequestError.InvalidResponse => HttpStatusCode.BadRequest, // 400 Bad Request
            HttpRequestError.ResponseEnded => HttpStatusCode.RequestTimeout, // 408 Request Timeout
            _ => HttpStatusCode.InternalServerError // 未処理のエラーコード
        };
    }
}
