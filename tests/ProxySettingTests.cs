/*
 * Saves a proxy setting with credentials and checks that it reads back unchanged, both as stored
 * values and as a proxy with that address and user name, then checks that turning the setting off
 * yields no proxy.
 */
using Xunit;

namespace Tests;

public class ProxySettingTests
{
    [Fact]
    public async Task SavedProxySettingIsReadBackThroughRegistryAndDpapi()
    {
        try
        {
            Assert.True(TaltaTia.DraleTra.SaveProxyData(true, "proxy.example", 8080, "someone", "se,cret"));
            var data = TaltaTia.DraleTra.ReadProxyData()!;
            Assert.Equal(("proxy.example", 8080, "someone", "se,cret"), (data.Host, data.Port, data.User, data.Password));
            var proxy = TaltaTia.DraleTra.GetProxy()!;
            Assert.Equal(new Uri("http://proxy.example:8080/"), proxy.Address);
            Assert.Equal("someone", ((System.Net.NetworkCredential)proxy.Credentials!).UserName);

            Assert.True(TaltaTia.DraleTra.SaveProxyData(false, "proxy.example", 8080, "", ""));
            Assert.Null(TaltaTia.DraleTra.GetProxy());
        }
        finally
        {
            var cloud = new Uri(Runtime.CloudUrl);
            TaltaTia.DraleTra.SaveProxyData(true, cloud.Host, cloud.Port, string.Empty, string.Empty);
        }
    }
}
