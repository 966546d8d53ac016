/*
 * Runs a local named-pipe request server for the agent. StartAgentServer launches
 * Const.MaxServerInstances background loops, and a continuation relaunches each loop whenever it
 * ends, so the pool stays at that size. Each loop creates one pipe instance, waits for a client,
 * reads a single line of JSON, answers it, and disposes the pipe before creating the next one.
 * Requests are first parsed as ApiRequest to find the command. Execute then parses the same text
 * into that command's own request type and calls the matching ApiFunction method, under a lock on
 * GBusy shared by every loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using NorneTia;
using NorneTia.Model.Api;
using CommonUtil;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Agent.ApiClient;

[SupportedOSPlatform("windows")]
public static class AgentServer
{
    /// <summary>
    /// Next server id to hand out, so the first server is 1. It is bumped with Interlocked because
    /// continuations on pool threads can start servers at the same time.
    /// </summary>
    private static int _id = 1;
    /// <summary>
    /// Shared lock object; holding it around Execute means only one request is handled at a time
    /// across all server loops.
    /// </summary>
    public static Busy GBusy = new Busy();

    public static void StartAgentServer()
    {
        try
        {
            // Defaults to one user if counting throws, so the instance limit in ServerTask still
            // gets a positive multiplier.
            int windowsUserCount = 1;
            try
            {
                windowsUserCount = GetUserCountRegistry();
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
            }

            // Starts one self-restarting loop per slot, all on the same pipe name. The user count
            // is read only once here, so profiles added later do not change the limit while the
            // process runs.
            for (int index = 0; index < Const.MaxServerInstances; index++)
                RevivalRuntimeServer(windowsUserCount);
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }
    }

    /// <summary>
    /// Counts the user profiles listed as SID subkeys under ProfileList. It returns 0 when the key
    /// is absent and 1 when reading fails; ServerTask treats 0 or less as no multiplier.
    /// </summary>
    private static int GetUserCountRegistry()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            int count = 0;
            if (key == null)
                return count;

            string[] subkeys = key.GetSubKeyNames();
            foreach (var subkey in subkeys)
            {
                // Skips the built-in LocalSystem, LocalService and NetworkService accounts, so
                // only other subkeys starting with "S-" are counted, once each.
                if (subkey == "S-1-5-18") continue;
                if (subkey == "S-1-5-19") continue;
                if (subkey == "S-1-5-20") continue;
                if (subkey.StartsWith("S-"))
                    count++;
            }
            return count;
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }
        return 1;
    }

    /// <summary>
    /// Starts ServerTask on a task and chains a continuation that calls this method again, whether
    /// the task completed or faulted. Each refill gets a fresh server id, which appears in the
    /// "Server-n started" log. An exception while scheduling is only logged.
    /// </summary>
    private static void RevivalRuntimeServer(int windowsUserCount)
    {
        try
        {
            Task.Factory.StartNew(() => ServerTask(windowsUserCount, Interlocked.Increment(ref _id) - 1)).ContinueWith(t =>
            {
                if (t.Exception == null)
                {
                    SystemLog.WriteInfo("agent server task finished");
                    RevivalRuntimeServer(windowsUserCount);
                }
                else
                {
                    SystemLog.WriteError($"agent server task error {t.Exception}");
                    RevivalRuntimeServer(windowsUserCount);
                }
            });
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }
    }

    private static void ServerTask(int windowsUserCount, int serverId)
    {
        SystemLog.WriteInfo($"Server-{serverId} started.");

        try
        {
            while (true)
            {
                // Instance limit for the shared pipe name is slots times users, falling back to
                // the slot count when that is 0 or negative. It is capped at 254, the most
                // instances a named pipe allows; for example, with 3 profiles it is 3 ×
                // MaxServerInstances unless that exceeds 254.
                int inboundNumbers = Const.MaxServerInstances * windowsUserCount;
                if (inboundNumbers <= 0)
                    inboundNumbers = Const.MaxServerInstances;
                if (inboundNumbers > 254)
                    inboundNumbers = 254;

                // ACL rebuilt for every new pipe instance: Everyone may read and write, the
                // process user gets full control, and network logons are denied. Deny entries take
                // precedence over the Everyone grant, so remote clients are refused.
                PipeSecurity pipeSecurity = new PipeSecurity();
                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                SecurityIdentifier? owner = WindowsIdentity.GetCurrent().User;
                if (owner != null)
                    pipeSecurity.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
                SecurityIdentifier network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(network, PipeAccessRights.FullControl, AccessControlType.Deny));

                // Message-mode duplex pipe with 100 × 1024 = 102400-byte in and out buffers. The
                // using block disposes it at the end of every iteration, including each continue,
                // which drops the client and frees the instance for the next loop.
                using (NamedPipeServerStream stream = NamedPipeServerStreamAcl.Create(Const.AgentServerID,
                    PipeDirection.InOut,
                    inboundNumbers, PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous, 100 * (1 << 10), 100 * (1 << 10), pipeSecurity))
                {
                    // Blocks this thread until a client connects; each pipe instance serves
                    // exactly one client.
                    stream.WaitForConnection();
                    StreamReader sr = new StreamReader(stream);
                    StreamWriter sw = new StreamWriter(stream);
                    sw.AutoFlush = true;

                    // The protocol is one newline-terminated JSON request per connection; an empty
                    // line or a closed stream ends the connection with no reply.
                    string? readString = sr.ReadLine();
                    if (readString == null || readString.IsEmpty())
                        continue;

                    ApiRequest? request;
                    try
                    {
                        request = JsonConvert.DeserializeObject<ApiRequest>(readString);
                    }
                    catch
                    {
                        // Unparseable JSON gets a serialised empty ApiResponse as the reply. A
                        // literal "null" deserialises to null just below and gets no reply at all.
                        sw.Write(JsonConvert.SerializeObject(new ApiResponse()));
                        continue;
                    }

                    if (request == null)
                        continue;

                    // Stays empty if Execute throws, in which case an empty string is written
                    // back. The reply has no line terminator; the connection ends when the stream
                    // is disposed.
                    string response = string.Empty;
                    lock (GBusy)
                    {
                        try
                        {
                            Execute(request.Command, readString, out response);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            sw.Write(response);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Anything escaping the loop, such as pipe creation failing, ends this task, and its
            // continuation in RevivalRuntimeServer starts a replacement.
            SystemLog.WriteError(e);
            SystemLog.WriteError(e.StackTrace ?? string.Empty);
        }
    }

    /// <summary>
    /// Each case re-parses the full JSON into its own request type, calls ApiFunction and
    /// serialises the typed response. A null parse, an unknown command or any exception yields a
    /// serialised empty ApiResponse, so response is assigned on every path.
    /// </summary>
    public static void Execute(ApiCommandType command, string jsonStr, out string response)
    {
        try
        {
            // A fresh instance per call is enough because ApiFunction keeps no fields.
            var api = new ApiFunction();

            switch (command)
            {
                case ApiCommandType.IsAgentPipeAvailable:
                {
                    RequestIsAgentPipeAvailable? request = JsonConvert.DeserializeObject<RequestIsAgentPipeAvailable>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.IsAgentPipeAvailable(request));
                    break;
                }
                case ApiCommandType.IsInternetAvailable:
                {
                    RequestIsInternetAvailable? request = JsonConvert.DeserializeObject<RequestIsInternetAvailable>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.IsInternetAvailable(request));
                    break;
                }
                case ApiCommandType.Ping:
                {
                    RequestPing? request = JsonConvert.DeserializeObject<RequestPing>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.Ping(request));
                    break;
                }
                case ApiCommandType.PostRuntimeAccessToken:
                {
                    RequestPostRuntimeAccessToken? request = JsonConvert.DeserializeObject<RequestPostRuntimeAccessToken>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.PostRuntimeAccessToken(request));
                    break;
                }
                case ApiCommandType.PostRuntimeAccessTokenRefresh:
                {
                    RequestPostRuntimeAccessTokenRefresh? request = JsonConvert.DeserializeObject<RequestPostRuntimeAccessTokenRefresh>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.PostRuntimeAccessTokenRefresh(request));
                    break;
                }
                case ApiCommandType.GetRuntimeUser:
                {
                    RequestGetRuntimeUser? request = JsonConvert.DeserializeObject<RequestGetRuntimeUser>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.GetRuntimeUser(request));
                    break;
                }
                case ApiCommandType.PostRuntimeLicenseToken:
                {
                    RequestPostRuntimeLicenseToken? request = JsonConvert.DeserializeObject<RequestPostRuntimeLicenseToken>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.PostRuntimeLicenseToken(request));
                    break;
                }
                case ApiCommandType.DeleteRuntimeLicenseToken:
                {
                    RequestDeleteRuntimeLicenseToken? request = JsonConvert.DeserializeObject<RequestDeleteRuntimeLicenseToken>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.DeleteRuntimeLicenseToken(request));
                    break;
                }
                case ApiCommandType.PostRuntimeLicenseTokenBorrow:
                    {
                        RequestPostRuntimeLicenseTokenBorrow? request = JsonConvert.DeserializeObject<RequestPostRuntimeLicenseTokenBorrow>(jsonStr);
                        if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                        response = JsonConvert.SerializeObject(api.PostRuntimeLicenseTokenBorrow(request));
                        break;
                    }
                case ApiCommandType.DeleteRuntimeLicenseTokenBorrow:
                {
                    RequestDeleteRuntimeLicenseTokenBorrow? request = JsonConvert.DeserializeObject<RequestDeleteRuntimeLicenseTokenBorrow>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.DeleteRuntimeLicenseTokenBorrow(request));
                    break;
                }
                case ApiCommandType.GetRuntimeLicenseToken:
                {
                    RequestGetRuntimeLicenseToken? request = JsonConvert.DeserializeObject<RequestGetRuntimeLicenseToken>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.GetRuntimeLicenseToken(request));
                    break;
                }
                case ApiCommandType.GetLatestVersion:
                {
                    RequestGetLatestVersion? request = JsonConvert.DeserializeObject<RequestGetLatestVersion>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.GetLatestVersion(request));
                    break;
                }
                case ApiCommandType.PostRuntimeMonitoringUsageLog:
                {
                    RequestPostRuntimeMonitoringUsageLog? request = JsonConvert.DeserializeObject<RequestPostRuntimeMonitoringUsageLog>(jsonStr);
                    if (request == null) { response = JsonConvert.SerializeObject(new ApiResponse()); return; }
                    response = JsonConvert.SerializeObject(api.PostRuntimeMonitoringUsageLog(request));
                    break;
                }
                // Commands without a case here get an empty ApiResponse instead of an error.
                default:
                {
                    response = JsonConvert.SerializeObject(new ApiResponse());
                    break;
                }
            }
        }
        catch (Exception e)
        {
            // Exceptions from parsing or from the WebApi calls are logged and replaced by an empty
            // ApiResponse, so ServerTask always has text to write.
            SystemLog.WriteError(e);
            response = JsonConvert.SerializeObject(new ApiResponse());
        }
    }

    /// <summary>
    /// Only the identity of an instance matters to ServerTask, which locks on GBusy.
    /// </summary>
    public class Busy
    {
        public bool IsRun = false;
    }
}
