/*
 * Backs the commands that AgentServer.Execute dispatches, one method per command taking the parsed
 * request and returning its typed response for Execute to serialise. Two commands are answered
 * locally without sending anything out. The rest pass the request unchanged to the matching WebApi
 * call and return its result as it comes. The class has no state, so a new instance per request
 * costs nothing.
 */
using System.Net;
using System.Runtime.Versioning;
using NorneTia;
using NorneTia.Model.Api;
using CommonUtil;

namespace Agent.ApiClient;

[SupportedOSPlatform("windows")]
public class ApiFunction
{
    /// <summary>
    /// Always answers OK and ignores the request. Any reply at all shows the client that the agent
    /// pipe is reachable and serving.
    /// </summary>
    public ResponseIsAgentPipeAvailable IsAgentPipeAvailable(RequestIsAgentPipeAvailable request)
    {
        return new ResponseIsAgentPipeAvailable()
        {
            StatusCode = HttpStatusCode.OK,
        };
    }

    /// <summary>
    /// Maps WebApi.IsConnectToMicrosoft to a status code: OK when it reports a connection, NotFound
    /// otherwise. Nothing from the request is used.
    /// </summary>
    public ResponseIsInternetAvailable IsInternetAvailable(RequestIsInternetAvailable request)
    {
        var response = new ResponseIsInternetAvailable();

        if (WebApi.IsConnectToMicrosoft())
        {
            response.StatusCode = HttpStatusCode.OK;
            return response;
        }

        response.StatusCode = HttpStatusCode.NotFound;
        return response;
    }

    public ResponsePing Ping(RequestPing request)
    {
        // Pass-through: the WebApi response, including its status, goes back unchanged, as in the
        // methods below.
        return WebApi.Ping(request);
    }

    public ResponsePostRuntimeAccessToken PostRuntimeAccessToken(RequestPostRuntimeAccessToken request)
    {
        return WebApi.PostRuntimeAccessToken(request);
    }

    public ResponsePostRuntimeAccessTokenRefresh PostRuntimeAccessTokenRefresh(RequestPostRuntimeAccessTokenRefresh request)
    {
        return WebApi.PostRuntimeAccessTokenRefresh(request);
    }

    public ResponseGetRuntimeUser GetRuntimeUser(RequestGetRuntimeUser request)
    {
        return WebApi.GetRuntimeUser(request);
    }

    public ResponsePostRuntimeLicenseToken PostRuntimeLicenseToken(RequestPostRuntimeLicenseToken request)
    {
        return WebApi.PostRuntimeLicenseToken(request);
    }

    public ResponseDeleteRuntimeLicenseToken DeleteRuntimeLicenseToken(RequestDeleteRuntimeLicenseToken request)
    {
        return WebApi.DeleteRuntimeLicenseToken(request);
    }

    public ResponsePostRuntimeLicenseTokenBorrow PostRuntimeLicenseTokenBorrow(RequestPostRuntimeLicenseTokenBorrow request)
    {
        return WebApi.PostRuntimeLicenseTokenBorrow(request);
    }

    public ResponseDeleteRuntimeLicenseTokenBorrow DeleteRuntimeLicenseTokenBorrow(RequestDeleteRuntimeLicenseTokenBorrow request)
    {
        return WebApi.DeleteRuntimeLicenseTokenBorrow(request);
    }

    public ResponseGetRuntimeLicenseToken GetRuntimeLicenseToken(RequestGetRuntimeLicenseToken request)
    {
        return WebApi.GetRuntimeLicenseToken(request);
    }

    public ResponseGetLatestVersion GetLatestVersion(RequestGetLatestVersion request)
    {
        return WebApi.GetLatestVersion(request);
    }

    public ResponsePostRuntimeMonitoringUsageLog PostRuntimeMonitoringUsageLog(RequestPostRuntimeMonitoringUsageLog request)
    {
        return WebApi.PostRuntimeMonitoringUsageLog(request);
    }
}
