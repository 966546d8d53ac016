/*
 * Sends commands from this process to a local Windows service over a named pipe and turns the
 * service's JSON replies back into typed response objects. Each public method fills one request
 * object, stamps ClientPath with the location of the executing assembly, serializes the request
 * with Json.NET and passes the string to Send. Send opens a fresh pipe connection, writes one line
 * and reads until the server closes its end. The reply is deserialized into the matching response
 * type. An empty reply, a JSON null or any exception on the way is logged through SystemLog and
 * replaced by a new default instance, so no public method returns null. The class keeps no fields,
 * so nothing carries over from one call to the next.
 */
using NorneTia.Model.Command;
using NorneTia.Model.Entity;
using Newtonsoft.Json;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace NorneTia
{
    /// <summary>
    /// Marks the class Windows-only for the platform-compatibility analyzer, so calls from code
    /// that is not guarded for Windows raise a warning. Send's pipe connection requests a Windows
    /// token impersonation level.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class CommandClient
    {
        /// <summary>
        /// Asks the service to scan the runtime for winUser, optionally with a minimum version. It
        /// returns the service's reply, or a default CommandResponseScanRuntime when the reply is
        /// empty, deserializes to null, or any step throws. Callers can tell these cases apart only
        /// by the fields of the returned object and by the log.
        /// </summary>
        public static CommandResponseScanRuntime ScanRuntime(string winUser, Version? requiredVersion)
        {
            try
            {
                // An empty string means "no required version" when requiredVersion is null, so the
                // request field is never null.
                var requiredVersionStr = string.Empty;
                if (requiredVersion != null)
                {
                    requiredVersionStr = requiredVersion.ToString(3);
                }

                // ClientPath is the executing assembly's file path. In a single-file published app
                // Location is an empty string, and the request is still sent with that empty
                // value.
                Send(JsonConvert.SerializeObject(new CommandRequestScanRuntime { ClientPath = Assembly.GetExecutingAssembly().Location, WinUser = winUser, RequiredVersion = requiredVersionStr }),
                     out string response);

                // Send assigns an empty string on any connection or I/O failure. An empty response
                // here therefore covers both an unreachable service and a service that closed the
                // pipe without writing anything.
                if (response.Length > 0)
                {
                    // Malformed JSON makes Json.NET throw, and the catch below logs it. A JSON
                    // null, such as the text null, yields null here instead of an exception.
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseScanRuntime>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseScanRuntime is null.");

                        // A fresh default object is returned instead of null, so callers can read
                        // properties without a null check. Its values are whatever the response
                        // type's initializers give.
                        return new CommandResponseScanRuntime();
                    }

                    return commandResponse;
                }
                else
                {
                    // After logging, control falls through to the default return at the end of the
                    // method.
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                // This catch handles failures from serialization, from constructing the pipe in
                // Send (which happens outside Send's own try) and from deserialization. All of
                // them end in the default response.
                SystemLog.WriteError(ex);
            }

            // This line is reached only after an empty reply or an exception. Both a successful
            // reply and a null-deserialized reply have already returned above.
            return new CommandResponseScanRuntime();
        }

        /// <summary>
        /// Unlike the other commands, this one takes a request built by the caller and forwards it
        /// whole. It returns the service's CommandResponseValidateInput, or a default one on an
        /// empty reply, a null result or an exception, along the same path as ScanRuntime.
        /// </summary>
        public static CommandResponseValidateInput ValidateInput(CommandRequestValidateInput request)
        {
            try
            {
                // This writes into the caller's object: after the call, request.ClientPath holds
                // the executing assembly's location and any value the caller set is lost. A null
                // request throws NullReferenceException here, which the catch logs before a
                // default response is returned.
                request.ClientPath = Assembly.GetExecutingAssembly().Location;

                Send(JsonConvert.SerializeObject(request),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseValidateInput>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseValidateInput is null.");

                        return new CommandResponseValidateInput();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseValidateInput();
        }

        /// <summary>
        /// Sends serverUrl under the ping command and returns the service's reply, or a default
        /// CommandResponsePing when nothing usable comes back. The client does not check serverUrl;
        /// whatever string is passed is serialized as is.
        /// </summary>
        public static CommandResponsePing Ping(string serverUrl)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestPing { ClientPath = Assembly.GetExecutingAssembly().Location, ServerUrl = serverUrl }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponsePing>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponsePing is null.");

                        return new CommandResponsePing();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponsePing();
        }
        /// <summary>
        /// Passes email, password, serverUrl and deviceKey to the service in a single request. The
        /// credentials exist only in this method's request object and the JSON line written to the
        /// pipe; the class stores none of them. It returns the service's reply, or a default
        /// response on failure.
        /// </summary>
        public static CommandResponseAuthentication Authentication(string email, string password, string serverUrl, string deviceKey)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestAuthentication { ClientPath = Assembly.GetExecutingAssembly().Location, ServerUrl = serverUrl, Email = email, Password = password, DeviceKey = deviceKey }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseAuthentication>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseAuthentication is null.");

                        return new CommandResponseAuthentication();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseAuthentication();
        }
        /// <summary>
        /// Forwards the server URL, authentication URL, Firebase API key, title and device key
        /// unchanged, with no local validation of any of them. It returns the service's
        /// CommandResponseGetAuthNFormSetting, or a default one when the reply is empty, null or
        /// the call throws.
        /// </summary>
        public static CommandResponseGetAuthNFormSetting GetAuthNFormSetting(string serverUrl, string authenticationUrl, string firebaseApiKey, string title, string deviceKey)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetAuthNFormSetting { ClientPath = Assembly.GetExecutingAssembly().Location, ServerUrl = serverUrl, AuthenticationUrl = authenticationUrl, FirebaseApiKey = firebaseApiKey, Title = title, DeviceKey = deviceKey }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetAuthNFormSetting>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetAuthNFormSetting is null.");

                        return new CommandResponseGetAuthNFormSetting();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetAuthNFormSetting();
        }
        /// <summary>
        /// Identifies the target only by serverUrl; no session id or token is sent. It returns the
        /// service's reply, or a default CommandResponseDeauthentication on failure.
        /// </summary>
        public static CommandResponseDeauthentication Deauthentication(string serverUrl)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestDeauthentication { ClientPath = Assembly.GetExecutingAssembly().Location, ServerUrl = serverUrl }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseDeauthentication>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseDeauthentication is null.");

                        return new CommandResponseDeauthentication();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseDeauthentication();
        }
        /// <summary>
        /// Requests an access token for sessionId. It returns the service's reply, or a default
        /// CommandResponseGetAccessToken when the reply is empty, deserializes to null or an
        /// exception is caught.
        /// </summary>
        public static CommandResponseGetAccessToken GetAccessToken(string sessionId, string deviceKey)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetAccessToken { ClientPath = Assembly.GetExecutingAssembly().Location, SessionId = sessionId }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetAccessToken>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetAccessToken is null.");

                        return new CommandResponseGetAccessToken();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetAccessToken();
        }
        /// <summary>
        /// Copies all eight arguments into the request. Seven of the parameters are strings and
        /// serverUrl is the last one, so a positional call that swaps two strings still compiles
        /// and silently sends the wrong fields. It returns the service's reply, or a default
        /// response on failure.
        /// </summary>
        public static CommandResponseAuthorization Authorization(string sessionId, string applicationId, string developerKey, string licenseType, bool autoLogoutOnExit, string processName, string deviceKey, string serverUrl)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestAuthorization { ClientPath = Assembly.GetExecutingAssembly().Location, ServerUrl = serverUrl, SessionId = sessionId, ApplicationId = applicationId, DeveloperKey = developerKey, LicenseType = licenseType, AutoLogoutOnExit = autoLogoutOnExit, ProcessName = processName, DeviceKey = deviceKey }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseAuthorization>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseAuthorization is null.");

                        return new CommandResponseAuthorization();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseAuthorization();
        }
        /// <summary>
        /// Identifies the license only by licenseToken. It returns the service's
        /// CommandResponseDeauthorization, or a default one on an empty reply, a null result or an
        /// exception.
        /// </summary>
        public static CommandResponseDeauthorization Deauthorization(string licenseToken)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestDeauthorization { ClientPath = Assembly.GetExecutingAssembly().Location, LicenseToken = licenseToken }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseDeauthorization>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseDeauthorization is null.");

                        return new CommandResponseDeauthorization();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseDeauthorization();
        }
        /// <summary>
        /// Sends applicationId along with licenseToken, which is the only difference from
        /// Deauthorization. It returns the reply, or a default
        /// CommandResponseDeauthorizationApplication on failure.
        /// </summary>
        public static CommandResponseDeauthorizationApplication DeauthorizationApplication(string licenseToken, string applicationId)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestDeauthorizationApplication { ClientPath = Assembly.GetExecutingAssembly().Location, LicenseToken = licenseToken, ApplicationId = applicationId }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseDeauthorizationApplication>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseDeauthorizationApplication is null.");

                        return new CommandResponseDeauthorizationApplication();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseDeauthorizationApplication();
        }
        /// <summary>
        /// Sends only applicationId, developerKey, autoLogoutOnExit, processName and deviceKey,
        /// with no session id or server URL. deviceKey defaults to "", so leaving it out sends an
        /// empty string rather than null.
        /// </summary>
        public static CommandResponseReauthorization Reauthorization(string applicationId, string developerKey, bool autoLogoutOnExit, string processName, string deviceKey = "")
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestReauthorization { ClientPath = Assembly.GetExecutingAssembly().Location, ApplicationId = applicationId, DeveloperKey = developerKey, AutoLogoutOnExit = autoLogoutOnExit, ProcessName = processName, DeviceKey = deviceKey }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseReauthorization>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseReauthorization is null.");

                        return new CommandResponseReauthorization();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseReauthorization();
        }
        /// <summary>
        /// Carries both the credential fields of Authentication and the application fields of
        /// Authorization in one request, so a single pipe round trip covers both. The parameter
        /// order differs from Authorization: serverUrl comes before deviceKey here. Check call
        /// sites by name when editing either signature.
        /// </summary>
        public static CommandResponseAuthNAndAuthZ AuthNAndAuthZ(string email, string password, string applicationId, string developerKey, string licenseType, bool autoLogoutOnExit, string processName, string serverUrl, string deviceKey)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestAuthNAndAuthZ { ClientPath = Assembly.GetExecutingAssembly().Location, ServerUrl = serverUrl, Email = email, Password = password, DeveloperKey = developerKey, LicenseType = licenseType, ApplicationId = applicationId, AutoLogoutOnExit = autoLogoutOnExit, ProcessName = processName, DeviceKey = deviceKey }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseAuthNAndAuthZ>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseAuthNAndAuthZ is null.");

                        return new CommandResponseAuthNAndAuthZ();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseAuthNAndAuthZ();
        }
        /// <summary>
        /// Forwards all eleven arguments, including trialFilePath, as request fields; no file is
        /// opened here. oldStyle defaults to false, so callers that omit it send false explicitly.
        /// It returns the reply, or a default response on failure.
        /// </summary>
        public static CommandResponseGetAuthNAndAuthZFormSetting GetAuthNAndAuthZFormSetting(string applicationId, string developerKey, bool autoLogoutOnExit, string processName, string trialFilePath, string serverUrl, string authenticationUrl, string firebaseApiKey, string title, string deviceKey, bool oldStyle = false)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetAuthNAndAuthZFormSetting { ClientPath = Assembly.GetExecutingAssembly().Location, ServerUrl = serverUrl, AuthenticationUrl = authenticationUrl, FirebaseApiKey = firebaseApiKey, Title = title, DeveloperKey = developerKey, ApplicationId = applicationId, AutoLogoutOnExit = autoLogoutOnExit, ProcessName = processName, TrialFilePath = trialFilePath, DeviceKey = deviceKey, OldStyle = oldStyle }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetAuthNAndAuthZFormSetting>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetAuthNAndAuthZFormSetting is null.");

                        return new CommandResponseGetAuthNAndAuthZFormSetting();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetAuthNAndAuthZFormSetting();
        }
        /// <summary>
        /// Converts metadata into a list, then sends it with the license, credential and device
        /// fields. tokenEndAt is written by Json.NET's default date handling in ISO 8601 form, with
        /// a suffix that depends on its Kind.
        /// </summary>
        public static CommandResponseExportSeedFile ExportSeedFile(string applicationId, string developerKey, string licenseType, string email, string password, string deviceKey, DateTime tokenEndAt, Dictionary<string, string> metadata)
        {
            try
            {
                var metadataList = new List<Metadata>();

                // Null and empty dictionaries both produce an empty list, so the request's
                // Metadata is an empty array rather than null.
                if (metadata != null && metadata.Count > 0)
                {
                    foreach (var pair in metadata)
                    {
                        // Adds one Metadata per pair, in the dictionary's enumeration order. For
                        // example, {"plan":"pro","seats":"5"} gives two entries: Key "plan" with
                        // Value "pro", and Key "seats" with Value "5". Keys cannot repeat because
                        // they come from a dictionary.
                        metadataList.Add(new Metadata { Key = pair.Key, Value = pair.Value });
                    }
                }

                Send(JsonConvert.SerializeObject(new CommandRequestExportSeedFile { ClientPath = Assembly.GetExecutingAssembly().Location, ApplicationId = applicationId, DeveloperKey = developerKey, LicenseType = licenseType, Email = email, Password = password, DeviceKey = deviceKey, TokenEndAt = tokenEndAt, Metadata = metadataList }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseExportSeedFile>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseExportSeedFile is null.");

                        return new CommandResponseExportSeedFile();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseExportSeedFile();
        }
        /// <summary>
        /// The key parameter is sent as TemporaryKey, and content is the activation data as a
        /// string; any reading of a file happens before this call. It returns the service's reply,
        /// or a default CommandResponseImportActivationFile on failure.
        /// </summary>
        public static CommandResponseImportActivationFile ImportActivationFile(string key, string content, string applicationId, bool autoLogoutOnExit, string processName, string deviceKey, string developerKey)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestImportActivationFile { ClientPath = Assembly.GetExecutingAssembly().Location, TemporaryKey = key, Content = content, ApplicationId = applicationId, AutoLogoutOnExit = autoLogoutOnExit, ProcessName = processName, DeviceKey = deviceKey, DeveloperKey = developerKey }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseImportActivationFile>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseImportActivationFile is null.");

                        return new CommandResponseImportActivationFile();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseImportActivationFile();
        }
        /// <summary>
        /// Sends licenseToken only and writes no file. Whatever the service returns is passed back
        /// unchanged, or a default response when the reply is empty, null or an exception occurs.
        /// </summary>
        public static CommandResponseExportDeactivationFile ExportDeactivationFile(string licenseToken)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestExportDeactivationFile { ClientPath = Assembly.GetExecutingAssembly().Location, LicenseToken = licenseToken }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseExportDeactivationFile>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseExportDeactivationFile is null.");

                        return new CommandResponseExportDeactivationFile();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseExportDeactivationFile();
        }
        /// <summary>
        /// Sends the trial content and applicationId only. Unlike ImportTrialFile, it includes no
        /// temporary key, device key, process name or server URL. It returns the reply, or a
        /// default response on failure.
        /// </summary>
        public static CommandResponseValidateTrialFile ValidateTrialFile(string content, string applicationId)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestValidateTrialFile { ClientPath = Assembly.GetExecutingAssembly().Location, Content = content, ApplicationId = applicationId }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseValidateTrialFile>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseValidateTrialFile is null.");

                        return new CommandResponseValidateTrialFile();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseValidateTrialFile();
        }
        /// <summary>
        /// The parameters match ImportActivationFile except that serverUrl takes developerKey's
        /// place at the end. Because all but autoLogoutOnExit are strings, a mix-up between the two
        /// methods compiles. It returns the reply, or a default response on failure.
        /// </summary>
        public static CommandResponseImportTrialFile ImportTrialFile(string temporaryKey, string content, string applicationId, bool autoLogoutOnExit, string processName, string deviceKey, string serverUrl)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestImportTrialFile { ClientPath = Assembly.GetExecutingAssembly().Location, TemporaryKey = temporaryKey, Content = content, ApplicationId = applicationId, AutoLogoutOnExit = autoLogoutOnExit, ProcessName = processName, DeviceKey = deviceKey, ServerUrl = serverUrl }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseImportTrialFile>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseImportTrialFile is null.");

                        return new CommandResponseImportTrialFile();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseImportTrialFile();
        }
        /// <summary>
        /// Identifies the license only by licenseToken. It returns the service's
        /// CommandResponseCheckLicenseToken, or a default one on an empty reply, a null result or
        /// an exception.
        /// </summary>
        public static CommandResponseCheckLicenseToken CheckLicenseToken(string licenseToken)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestCheckLicenseToken { ClientPath = Assembly.GetExecutingAssembly().Location, LicenseToken = licenseToken }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseCheckLicenseToken>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseCheckLicenseToken is null.");

                        return new CommandResponseCheckLicenseToken();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseCheckLicenseToken();
        }
        /// <summary>
        /// authType, deviceKey and serverUrl are required. developerKey, applicationId and
        /// temporaryKey default to empty strings, so a three-argument call still sends all six
        /// fields, three of them empty.
        /// </summary>
        public static CommandResponseCheckAuth CheckAuth(string authType, string deviceKey, string serverUrl, string developerKey = "", string applicationId = "", string temporaryKey = "")
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestCheckAuth { ClientPath = Assembly.GetExecutingAssembly().Location, AuthType = authType, TemporaryKey = temporaryKey, DeveloperKey = developerKey, ApplicationId = applicationId, ServerUrl = serverUrl, DeviceKey = deviceKey }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseCheckAuth>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseCheckAuth is null.");

                        return new CommandResponseCheckAuth();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseCheckAuth();
        }
        /// <summary>
        /// Json.NET writes borrowEndAt in ISO 8601 using its default date handling. A Utc DateTime
        /// gets a trailing Z, a Local one gets its offset, and an Unspecified one gets no suffix,
        /// so the Kind the caller uses decides how the service can place the instant.
        /// </summary>
        public static CommandResponseBorrowLicense BorrowLicense(string licenseToken, DateTime borrowEndAt)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestBorrowLicense { ClientPath = Assembly.GetExecutingAssembly().Location, LicenseToken = licenseToken, BorrowEndAt = borrowEndAt }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseBorrowLicense>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseBorrowLicense is null.");

                        return new CommandResponseBorrowLicense();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseBorrowLicense();
        }
        /// <summary>
        /// Identifies the borrowed license only by licenseToken. It returns the service's reply, or
        /// a default CommandResponseReturnLicense on failure.
        /// </summary>
        public static CommandResponseReturnLicense ReturnLicense(string licenseToken)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestReturnLicense { ClientPath = Assembly.GetExecutingAssembly().Location, LicenseToken = licenseToken }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseReturnLicense>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseReturnLicense is null.");

                        return new CommandResponseReturnLicense();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseReturnLicense();
        }
        /// <summary>
        /// Sets no field except ClientPath, so the request names no key, session or server. It
        /// returns the reply, or a default CommandResponseGetSessions when the reply is empty, null
        /// or the call throws.
        /// </summary>
        public static CommandResponseGetSessions GetSessions()
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetSessions { ClientPath = Assembly.GetExecutingAssembly().Location }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetSessions>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetSessions is null.");

                        return new CommandResponseGetSessions();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetSessions();
        }
        /// <summary>
        /// Looks a session up by temporaryKey alone. It returns the service's reply, or a default
        /// response on failure.
        /// </summary>
        public static CommandResponseGetSessionByTemporaryKey GetSessionByTemporaryKey(string temporaryKey)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetSessionByTemporaryKey { ClientPath = Assembly.GetExecutingAssembly().Location, TemporaryKey = temporaryKey }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetSessionByTemporaryKey>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetSessionByTemporaryKey is null.");

                        return new CommandResponseGetSessionByTemporaryKey();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetSessionByTemporaryKey();
        }
        /// <summary>
        /// Looks a session up by both temporaryKey and applicationId. It returns the reply, or a
        /// default response when the reply is empty, null or an exception is caught.
        /// </summary>
        public static CommandResponseGetSessionByTemporaryKeyAndApplicationId GetSessionByTemporaryKeyAndApplicationId(string temporaryKey, string applicationId)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetSessionByTemporaryKeyAndApplicationId { ClientPath = Assembly.GetExecutingAssembly().Location, TemporaryKey = temporaryKey, ApplicationId = applicationId }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetSessionByTemporaryKeyAndApplicationId>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetSessionByTemporaryKeyAndApplicationId is null.");

                        return new CommandResponseGetSessionByTemporaryKeyAndApplicationId();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetSessionByTemporaryKeyAndApplicationId();
        }
        /// <summary>
        /// Looks a session up by both developerKey and applicationId. It returns the reply, or a
        /// default response on failure.
        /// </summary>
        public static CommandResponseGetSessionByDeveloperKeyAndApplicationId GetSessionByDeveloperKeyAndApplicationId(string developerKey, string applicationId)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetSessionByDeveloperKeyAndApplicationId { ClientPath = Assembly.GetExecutingAssembly().Location, DeveloperKey = developerKey, ApplicationId = applicationId }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetSessionByDeveloperKeyAndApplicationId>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetSessionByDeveloperKeyAndApplicationId is null.");

                        return new CommandResponseGetSessionByDeveloperKeyAndApplicationId();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetSessionByDeveloperKeyAndApplicationId();
        }
        /// <summary>
        /// Looks a session up by sessionId alone. It returns the reply, or a default
        /// CommandResponseGetSessionBySessionId on failure.
        /// </summary>
        public static CommandResponseGetSessionBySessionId GetSessionBySessionId(string sessionId)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetSessionBySessionId { ClientPath = Assembly.GetExecutingAssembly().Location, SessionId = sessionId }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetSessionBySessionId>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetSessionBySessionId is null.");

                        return new CommandResponseGetSessionBySessionId();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetSessionBySessionId();
        }
        /// <summary>
        /// Sends sessionId together with applicationSetId. It returns the reply, or a default
        /// response on failure.
        /// </summary>
        public static CommandResponseGetSessionBySessionIdAndApplicationSetId GetSessionBySessionIdAndApplicationSetId(string sessionId, string applicationSetId)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetSessionBySessionIdAndApplicationSetId { ClientPath = Assembly.GetExecutingAssembly().Location, SessionId = sessionId, ApplicationSetId = applicationSetId }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetSessionBySessionIdAndApplicationSetId>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetSessionBySessionIdAndApplicationSetId is null.");

                        return new CommandResponseGetSessionBySessionIdAndApplicationSetId();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetSessionBySessionIdAndApplicationSetId();
        }
        /// <summary>
        /// Looks a session up by serverUrl alone. It returns the reply, or a default response when
        /// the reply is empty, null or an exception is caught.
        /// </summary>
        public static CommandResponseGetSessionByServerUrl GetSessionByServerUrl(string serverUrl)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetSessionByServerUrl { ClientPath = Assembly.GetExecutingAssembly().Location, ServerUrl = serverUrl }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetSessionByServerUrl>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetSessionByServerUrl is null.");

                        return new CommandResponseGetSessionByServerUrl();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetSessionByServerUrl();
        }
        /// <summary>
        /// Sends expiresIn and expiredAt exactly as given, without checking that they agree. For
        /// example, expiresIn 3600 with an expiredAt already in the past goes out unchanged.
        /// expiredAt follows the same Kind-dependent ISO 8601 form as the other DateTime fields.
        /// </summary>
        public static CommandResponseCreateSession CreateSession(string accessToken, int expiresIn, DateTime expiredAt, string refreshToken, string serverUrl, string deviceKey, string temporaryKey)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestCreateSession { ClientPath = Assembly.GetExecutingAssembly().Location, TemporaryKey = temporaryKey, AccessToken = accessToken, ExpiresIn = expiresIn, ExpiredAt = expiredAt, RefreshToken = refreshToken, ServerUrl = serverUrl, DeviceKey = deviceKey }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseCreateSession>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseCreateSession is null.");

                        return new CommandResponseCreateSession();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseCreateSession();
        }
        /// <summary>
        /// Identifies the session to refresh only by sessionId. It returns the service's reply, or
        /// a default CommandResponseRefreshSession on failure.
        /// </summary>
        public static CommandResponseRefreshSession RefreshSession(string sessionId)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestRefreshSession { ClientPath = Assembly.GetExecutingAssembly().Location, SessionId = sessionId }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseRefreshSession>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseRefreshSession is null.");

                        return new CommandResponseRefreshSession();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseRefreshSession();
        }
        /// <summary>
        /// Identifies the session only by sessionId. It returns the reply, or a default
        /// CommandResponseDeleteSession when the reply is empty, null or the call throws.
        /// </summary>
        public static CommandResponseDeleteSession DeleteSession(string sessionId)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestDeleteSession { ClientPath = Assembly.GetExecutingAssembly().Location, SessionId = sessionId }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseDeleteSession>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseDeleteSession is null.");

                        return new CommandResponseDeleteSession();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseDeleteSession();
        }
        /// <summary>
        /// Sends sessionId together with licenseToken, so the request names one license within one
        /// session. It returns the reply, or a default response on failure.
        /// </summary>
        public static CommandResponseDeleteSessionLicense DeleteSessionLicense(string sessionId, string licenseToken)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestDeleteSessionLicense { ClientPath = Assembly.GetExecutingAssembly().Location, SessionId = sessionId, LicenseToken = licenseToken }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseDeleteSessionLicense>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseDeleteSessionLicense is null.");

                        return new CommandResponseDeleteSessionLicense();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseDeleteSessionLicense();
        }
        /// <summary>
        /// Sends applicationId and serverUrl. It returns the service's reply, or a default
        /// CommandResponseGetLatestVersion on failure.
        /// </summary>
        public static CommandResponseGetLatestVersion GetLatestVersion(string applicationId, string serverUrl)
        {
            try
            {
                Send(JsonConvert.SerializeObject(new CommandRequestGetLatestVersion { ClientPath = Assembly.GetExecutingAssembly().Location, ApplicationId = applicationId, ServerUrl = serverUrl }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetLatestVersion>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetLatestVersion is null.");

                        return new CommandResponseGetLatestVersion();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetLatestVersion();
        }
        /// <summary>
        /// version is formatted the same way as in ScanRuntime, but it is not optional. A null
        /// version throws NullReferenceException and a two-part version throws ArgumentException,
        /// both inside the try. In either case the exception is logged, a default response is
        /// returned and nothing is sent.
        /// </summary>
        public static CommandResponseGetUpdaterSetting GetUpdaterSetting(string applicationId, Version version, bool isConfirm, string serverUrl)
        {
            try
            {
                // new Version(4, 0, 12) gives "4.0.12", and new Version(4, 0, 12, 300) also gives
                // "4.0.12". Two versions that differ only in revision therefore send the same
                // string.
                Send(JsonConvert.SerializeObject(new CommandRequestGetUpdaterSetting { ClientPath = Assembly.GetExecutingAssembly().Location, ApplicationId = applicationId, Version = version.ToString(3), IsConfirm = isConfirm, ServerUrl = serverUrl }),
                     out string response);

                if (response.Length > 0)
                {
                    var commandResponse = JsonConvert.DeserializeObject<CommandResponseGetUpdaterSetting>(response);

                    if (commandResponse == null)
                    {
                        SystemLog.WriteError("CommandResponseGetUpdaterSetting is null.");

                        return new CommandResponseGetUpdaterSetting();
                    }

                    return commandResponse;
                }
                else
                {
                    SystemLog.WriteError("No response.");
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
            }

            return new CommandResponseGetUpdaterSetting();
        }
        /// <summary>
        /// Sends one request and reads one reply over a new connection to the pipe
        /// "PribedexRuntimeService3" on the local machine ("."). The name must match the one the
        /// service listens on. TokenImpersonationLevel.Impersonation allows the service to
        /// impersonate the calling Windows identity while it handles the request. The connection is
        /// opened and disposed for each call, so no state is kept between requests. response is
        /// assigned on every path, and an empty string is the only failure signal returned to
        /// callers.
        /// </summary>
        private static void Send(string jsonStr, out string response)
        {
            // パイプサーバへの接続
            using (var pipeClient = new NamedPipeClientStream(
                ".",
                Const.CommandServerID,
                PipeDirection.InOut,
                PipeOptions.None,
                TokenImpersonationLevel.Impersonation))
            {
                // 接続 [接続できるタイミングを待つ],15秒接続できなければ
                // TimeoutException
                try
                {
                    // Connect waits up to Const.Timeout milliseconds for the server to accept.
                    // Connect errors, including a timeout, end in the catch below.
                    pipeClient.Connect(Const.Timeout);

                    // テキストを送信
                    StreamWriter streamWriter = new(pipeClient);
                    // The reader and writer wrap the same InOut pipe. The outer using block
                    // disposes the pipe when Send returns.
                    StreamReader streamReader = new(pipeClient);
                    // Without AutoFlush the request would stay in the writer's buffer while
                    // ReadToEnd waits for a reply, leaving both ends waiting on each other.
                    streamWriter.AutoFlush = true;
                    // SerializeObject with default formatting produces no line breaks, because
                    // newlines inside strings are escaped, so the request is exactly one line
                    // ended by WriteLine's terminator. The reply is then read with ReadToEnd,
                    // which returns only after the server closes its end. The connect timeout does
                    // not limit that read.
                    streamWriter.WriteLine(jsonStr.Trim());

                    // 応答を受信
                    response = streamReader.ReadToEnd();
                }
                catch (Exception ex)
                {
                    // This logs a connect timeout, a broken pipe while writing, or a failure while
                    // reading. A failure in the NamedPipeClientStream constructor happens before
                    // this try, so it propagates to the calling method's catch instead.
                    SystemLog.WriteError(ex);

                    // The assignment from ReadToEnd happens only when the read completes. Any text
                    // received before a failure is therefore dropped, and callers see no partial
                    // reply.
                    response = string.Empty;
                }
            }
        }
    }
}
