using System.Net;
using NorneTia;
using Xunit;

namespace Tests;

/// <summary>The Agent's web API calls, through AgentClient against the running Agent and the cloud stand-in.</summary>
public class AgentTests
{
    [Fact]
    public async Task SignInFetchesTheUserAndAWrongPasswordIsRefused()
    {
        Runtime.Ready();
        var signIn = AgentClient.PostRuntimeAccessToken(Runtime.Email, Runtime.Password, Runtime.CloudUrl);
        Assert.Equal(HttpStatusCode.OK, signIn.StatusCode);

        var user = AgentClient.GetRuntimeUser(signIn.Body!.AccessToken, Runtime.CloudUrl);
        Assert.Equal(HttpStatusCode.OK, user.StatusCode);
        Assert.Equal(Runtime.Email, user.Body!.User.Email);

        Assert.Equal(HttpStatusCode.Unauthorized, AgentClient.PostRuntimeAccessToken(Runtime.Email, "wrong", Runtime.CloudUrl).StatusCode);
    }

    [Fact]
    public async Task LicenseTokenRequestIsRefused()
    {
        Runtime.Ready();
        var signIn = AgentClient.PostRuntimeAccessToken(Runtime.Email, Runtime.Password, Runtime.CloudUrl);
        var token = AgentClient.PostRuntimeLicenseToken(signIn.Body!.AccessToken, "developer-key", "100", "device", "network", false, Runtime.CloudUrl);
        Assert.Equal(HttpStatusCode.Locked, token.StatusCode);
    }

    [Fact]
    public void LatestVersionComesFromTheDataFileOr404()
    {
        Runtime.Ready();
        var latest = AgentClient.GetLatestVersion("100", Runtime.CloudUrl);
        Assert.Equal(HttpStatusCode.OK, latest.StatusCode);
        Assert.Equal("2.0.0", latest.Body!.Version);
        Assert.Equal(HttpStatusCode.NotFound, AgentClient.GetLatestVersion("999", Runtime.CloudUrl).StatusCode);
    }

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
            TaltaTia.DraleTra.SaveProxyData(true, cloud.Host, cloud.Port, string.Empty, string.Empty);
        }
    }
}
