/*
 * Builds a WebProxy from stored ProxyData by joining host and port into an http URI. Credentials
 * are attached only when both a user name and a password are present.
 */
using System.Runtime.Versioning;
namespace DraleTra
{
    [SupportedOSPlatform("windows")]
    internal static class ProxyHelper
    {
        internal static System.Net.WebProxy CreateWebProxy(ProxyData proxyData)
        {
            var proxy = new System.Net.WebProxy(new Uri((proxyData.Host.StartsWith("http") ? proxyData.Host : "http://" + proxyData.Host) + ":" + proxyData.Port.ToString()));

            if (!string.IsNullOrEmpty(proxyData.User) && !string.IsNullOrEmpty(proxyData.Password))
            {
                proxy.Credentials = new System.Net.NetworkCredential(proxyData.User, proxyData.Password);
            }
            return proxy;
        }
    }
}
