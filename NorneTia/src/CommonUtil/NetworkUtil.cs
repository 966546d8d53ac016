/*
 * Asks the agent whether the internet is reachable. Only an HTTP 200 reply from AgentClient counts
 * as available, and any other status gives false.
 */
using NorneTia;
using System.Net;

namespace CommonUtil
{
    /// <summary>
    /// ネットワーク共通関数
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class NetworkUtil
    {
        /// <summary>
        /// インターネット接続確認 (エージェント経由)
        /// </summary>
        public static bool IsInternetAvailable()
        {
            return AgentClient.IsInternetAvailable().StatusCode == HttpStatusCode.OK;
        }
    }
}
