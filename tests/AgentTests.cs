using System.Net;
using NorneTia;
using Xunit;

namespace Tests;

/// <summary>The Agent's connectivity check, through AgentClient against the running Agent and the cloud stand-in.</summary>
public class AgentTests
{
    [Fact]
    public async Task ConnectivityCheckPassesOnlyThroughTheProxySetting()
    {
        Runtime.Ready();
        Assert.Equal(HttpStatusCode.OK, AgentClient.IsInternetAvailable().StatusCode);
        var cloud = new Uri(Runtime.CloudUrl);
        try
        {
            TaltaTia.DraleTra.SaveProxyData(false, cloud.Host, cloud.Port, string.Empty, string.Empty);
            Assert.NotEqual(HttpStatusCode.OK, AgentClient.IsInternetAvailable().StatusCode);
        }
        finally
        {
            // Puts back the setting that Ready saves, even after a failed assertion.
            TaltaTia.DraleTra.SaveProxyData(true, cloud.Host, cloud.Port, string.Empty, string.Empty);
        }
    }
}
