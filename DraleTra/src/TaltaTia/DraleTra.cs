/*
 * Supplies a proxy on Windows, either from the settings saved encrypted in the registry or from
 * the system's default proxy for a URL. GetProxy, SaveProxyData and ReadProxyData read and write
 * the stored ProxyData line through MyRegistry. GetDefaultProxy resolves the system proxy and adds
 * credentials from an in-memory cache or from Windows Credential Manager. It then probes the URL
 * up to three times and prompts the user whenever the answer is 407. Every call shares the two
 * static caches: one holds credentials entered without saving, the other the last proxy returned.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using CredentialManagement;
using DraleTra;

namespace TaltaTia
{
    [SupportedOSPlatform("windows")]
    public static class DraleTra
    {
        /// <summary>
        /// Store targets are this prefix plus the proxy "host:port", e.g. "Pribedex_proxy:8080", so
        /// GetCredential and SetCredential must build it alike.
        /// </summary>
        private const string CredentialsDomainPrefix = "Pribedex_";
        /// <summary>
        /// Holds credentials the user entered without ticking save, keyed by proxy URI and the
        /// "Basic" scheme; it lasts only for the life of the process.
        /// </summary>
        private static CredentialCache _credentialCache = new();
        /// <summary>
        /// The last proxy built by GetDefaultProxy; the next call compares its Address with the
        /// newly resolved one.
        /// </summary>
        private static WebProxy _proxyCache = new();

        /// <summary>
        /// Returns null when nothing is stored or the setting is disabled. Unlike ReadProxyData it
        /// catches nothing, so a malformed line or a failed decrypt throws.
        /// </summary>
        public static WebProxy? GetProxy()
        {
            var data = MyRegistry.GetStringFromRegistry();
            if (data != null)
            {
                var proxyData = ProxyData.FromString(data);
                if (proxyData.IsEnabled)
                {
                    return ProxyHelper.CreateWebProxy(proxyData);
                }
            }
            return null;
        }

        /// <summary>
        /// Any exception from encrypting or writing is turned into a false return.
        /// </summary>
        public static bool SaveProxyData(bool isEnabled, string host, int port, string user, string password)
        {
            try
            {
                MyRegistry.SaveStringToRegistry(new ProxyData
                {
                    IsEnabled = isEnabled,
                    Host = host,
                    Port = port,
                    User = user,
                    Password = password
                }.ToString());
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the stored settings even when they are disabled; null covers both "nothing
        /// stored" and any decrypt or parse failure.
        /// </summary>
        public static ProxyData? ReadProxyData()
        {
            try
            {
                var data = MyRegistry.GetStringFromRegistry();
                if (data != null)
                {
                    return ProxyData.FromString(data);
                }
            }
            catch
            {
                // do nothing
            }
            return null;
        }

        // システムのプロキシ設定からプロキシ情報を取得する
        public static WebProxy GetDefaultProxy(string url, bool isSetDefaultProxy = false)
        {
            // The Uri constructor throws UriFormatException for a relative or malformed URL.
            var uri = new Uri(url);
            var proxyUri = HttpClient.DefaultProxy.GetProxy(uri);

            // 前回と同じプロキシなら、前回のプロキシ情報を返す
            if (_proxyCache.Address == proxyUri)
            {
                // A hit skips both the credential lookup and the probe; the cached proxy keeps
                // whatever credentials it had last time.
                return _proxyCache;
            }

            // プロキシ取得
            var proxy = new WebProxy(proxyUri);
            // 資格情報取得・設定
            if (proxy.Credentials == null)
            {
                // A newly built WebProxy has no credentials, so this lookup runs on every cache
                // miss.
                var cre = GetCredential(url, proxy);
                if (cre != null)
                {
                    proxy.Credentials = cre;
                }
            }

            // プロクシ疎通確認（TrialNum回接続トライ) 資格情報が必要なら、ユーザーに渡す。
            const int TrialNum = 3;
            // Example: the first try gets 407, so the prompt appears and credentials are reloaded;
            // if the second try gets 200 the loop ends. Three 407 answers in a row leave the last
            // credentials tried, with no fourth probe.
            for (int i = 0; i < TrialNum; i++)
            {
                var code = TrialConnect(url, proxy);
                // Any other code ends the probing, including network failures that TrialConnect
                // maps to a status; the proxy is still cached and returned.
                if (code != HttpStatusCode.ProxyAuthenticationRequired)
                {
                    break;
                }
                // The prompt writes either to Credential Manager or to _credentialCache, which is
                // why GetCredential is called again right after it.
                SetCredential(url, proxy);
                // 入力された資格情報を再設定して、再び疎通確認
                var cre = GetCredential(url, proxy);
                if (cre != null)
                {
                    proxy.Credentials = cre;
                }
            }

            // デフォルトプロキシ設定
            if (isSetDefaultProxy)
            {
                // This sets the process-wide default used by WebRequest-based calls that do not
                // name a proxy.
                WebRequest.DefaultWebProxy = proxy;
            }
            // The proxy is cached even when no probe succeeded.
            _proxyCache = proxy;

            return proxy;
        }

        // プロキシ疎通確認
        private static HttpStatusCode TrialConnect(string url, WebProxy? proxy)
        {
            // This value survives only when an exception other than HttpRequestException is
            // caught.
            var statusCode = HttpStatusCode.InternalServerError;

            try
            {
                // GetDefaultProxy always passes a proxy; a null proxy sends the request through a
                // plain HttpClient.
                if (proxy != null)
                {
                    // HttpClientHandlerインスタンスを手動で生成
                    var handler = new HttpClientHandler
                    {
                        Proxy = proxy,
                        UseProxy = true // プロキシを使用する
                    };

                    // HttpClientインスタンスを手動で生成
                    using HttpClient client = new HttpClient(handler);
                    // This blocks the calling thread until the response arrives; an HTTP error
                    // status such as 407 comes back as the response code, not as an exception.
                    var response = client.GetAsync(url).GetAwaiter().GetResult();
                    return response.StatusCode;
                }
                using HttpClient defaultClient = new();
                var defaultResponse = defaultClient.GetAsync(url).GetAwaiter().GetResult();
                statusCode = defaultResponse.StatusCode;
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine($"TrialConnect HttpRequestException Error {ex.Message} {ex.StatusCode.ToString()} {ex.HttpRequestError.ToString()}");
                // StatusCode is set when the failure carried an HTTP status; otherwise the kind of
                // error is mapped below.
                if (ex.StatusCode != null)
                {
                    return (HttpStatusCode)ex.StatusCode;
                }

                // Each failure kind is mapped to a representative status so the caller compares a
                // single value; only 407 changes what the caller does.
                switch (ex.HttpRequestError)
                {
                    case HttpRequestError.Unknown:
                        return HttpStatusCode.InternalServerError;
                    case HttpRequestError.NameResolutionError:
                        return HttpStatusCode.NotFound;
                    case HttpRequestError.ConnectionError:
                        return HttpStatusCode.ServiceUnavailable;
                    case HttpRequestError.SecureConnectionError:
                        return HttpStatusCode.Forbidden;
                    case HttpRequestError.HttpProtocolError:
                        return HttpStatusCode.BadGateway;
                    case HttpRequestError.ExtendedConnectNotSupported:
                        return HttpStatusCode.NotImplemented;
                    case HttpRequestError.VersionNegotiationError:
                        return HttpStatusCode.HttpVersionNotSupported;
                    case HttpRequestError.UserAuthenticationError:
                        return HttpStatusCode.Unauthorized;
                    // A failed proxy tunnel is treated as 407, so the caller prompts for
                    // credentials.
                    case HttpRequestError.ProxyTunnelError:
                        return HttpStatusCode.ProxyAuthenticationRequired;
                    case HttpRequestError.InvalidResponse:
                        return HttpStatusCode.BadRequest;
                    case HttpRequestError.ResponseEnded:
                        return HttpStatusCode.RequestTimeout;
                    default:
                        return HttpStatusCode.InternalServerError;
                }
            }
            catch (Exception ex)
            {
                // Other exceptions, such as TaskCanceledException on a timeout, fall through and
                // return InternalServerError.
                Console.WriteLine("TrialConnect Error" + ex.Message);
            }
            return statusCode;
        }

        // 資格情報のアドレスとURLのAuthorityが一致しないとForbidden（認可されていない重いアクセス）になるため、変換して資格情報を取得する。
        private static NetworkCredential? GetCredential(string url, WebProxy proxy)
        {
            var uri = new Uri(url);
            var proxyUri = proxy.GetProxy(uri);

            // WebProxy.GetProxy returns the destination itself when the proxy is bypassed, so no
            // credential applies.
            if (uri == proxyUri)
            {
                return null;
            }

            // Credentials entered without saving take priority over stored ones.
            var credential = _credentialCache.GetCredential(proxyUri, "Basic");
            if (credential != null)
            {
                return credential;
            }

            var nc = new CredentialManagement.Credential
            {
                Target = CredentialsDomainPrefix + proxyUri.Host + ":" + proxyUri.Port.ToString()
            };
            // Returns null when Credential Manager has no entry for that target.
            return nc.Load() ? new NetworkCredential(nc.Username, nc.SecurePassword) : null;
        }

        // 資格情報入力ダイアログ表示　※入力しなければ再試行できない。
        private static void SetCredential(string url, WebProxy proxy)
        {
            var uri = new Uri(url);
            var proxyUri = proxy.GetProxy(uri);

            if (uri == proxyUri)
            {
                return;
            }

            using var prompt = new VistaPrompt()
            {
                Domain = proxyUri.Host,
                GenericCredentials = true,
                Title = "ネットワーク資格情報の入力",
                Message = $"次に接続するための資格情報を入力してください\n\n {proxyUri.Host}:{proxyUri.Port}",
                ShowSaveCheckBox = true
            };

            // Cancelling leaves both stores untouched, so the next probe reuses the credentials
            // the proxy already had.
            if (prompt.ShowDialog() == CredentialManagement.DialogResult.OK)
            {
                // A saved entry goes to Credential Manager with local-computer persistence and
                // outlives the process; otherwise it goes only into the in-memory cache.
                if (prompt.SaveChecked)
                {
                    var nc = new CredentialManagement.Credential
                    {
                        Target = CredentialsDomainPrefix + proxyUri.Host + ":" + proxyUri.Port.ToString(),
                        Type = CredentialType.Generic,
                        PersistanceType = PersistanceType.LocalComputer,
                        Username = prompt.Username,
                        SecurePassword = prompt.SecurePassword
                    };
                    // The save result is discarded, so if saving fails the next GetCredential may
                    // find nothing and return null.
                    _ = nc.Save();
                }
                else
                {
                    var credential = new NetworkCredential(prompt.Username, prompt.SecurePassword);
                    // CredentialCache.Add throws on a duplicate URI and scheme, so any earlier
                    // entry is removed first.
                    _credentialCache.Remove(proxyUri, "Basic");
                    _credentialCache.Add(proxyUri, "Basic", credential);
                }
            }
        }
    }
}
