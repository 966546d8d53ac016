/*
 * Static helpers that sign a user in to a license server, keep the session's tokens fresh and
 * record licenses and applications as in use. Authentication trades email and password for tokens
 * and hands them to CreateSession, which updates or creates the single session kept per server URL
 * and saves it through SessionService. Authorization first reuses an authorized license already
 * held in the session. Otherwise it refreshes the access token, asks the server for a license
 * token, applies the stored trial dates from CheckUsedTrialAndChangeLicenseEndAt, and records the
 * license as started. The Start and End helpers set in-use flags, stamp UTC times, can save the
 * session and write a log, so each lifecycle change is persisted and logged together. Most public
 * methods log exceptions and return a failure value instead of throwing.
 */
using NorneTia;
using NorneTia.Model;
using NorneTia.Model.Api;
using NorneTia.Model.Command;
using NorneTia.Model.Entity;
using NorneTia.Model.File;
using CommonUtil;
using Service.DataLogs;
using Service.Sessions;
using System;
using System.IO;
using System.Threading;
using System.Runtime.Versioning;

namespace Service.Commands
{
    /// <summary>
    /// The class is marked Windows-only, so the platform compatibility analyzer warns about any
    /// call to it from code that may run on other platforms.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class CommandUtil {
        /// <summary>
        /// Returns true when the access token still has more than ten minutes left or a refresh
        /// succeeds. Returns false when the user id, refresh token or server URL is empty, when the
        /// refresh call does not return OK with a body, or when an exception is thrown.
        /// isForcedUpdate skips the expiry check and is used after a 401. isSave false leaves the
        /// new tokens only on the in-memory session, for a caller that saves later.
        /// </summary>
        public static bool RefreshAccessToken(Session ss, bool isSave = true, bool isForcedUpdate = false) {
            try {
                if(ss.User.UserId.IsEmpty() || ss.RefreshToken.IsEmpty() || ss.ServerUrl.IsEmpty()) {
                    return false;
                }


                // With ExpiredAt at 12:30 and now 12:25, 12:20 is earlier than now, so a refresh
                // is sent. At 12:15 no call is made and the method returns true.
                if (isForcedUpdate || ss.ExpiredAt.AddMinutes(-10).LessThan(DateTimeUtil.UtcNow())) {
                    var response = AgentClient.PostRuntimeAccessTokenRefresh(ss.User.UserId, ss.RefreshToken, ss.ServerUrl);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK && response.Body != null) {
                        ss.AccessToken = response.Body.AccessToken;
                        ss.RefreshToken = response.Body.RefreshToken;
                        ss.ExpiresIn = response.Body.ExpiresIn;
                        // The expiry is worked out locally from ExpiresIn seconds counted from
                        // now. For example, 3600 gives one hour from this moment, not from when
                        // the server issued the token.
                        ss.ExpiredAt = DateTimeUtil.UtcNow().AddSeconds(ss.ExpiresIn);

                        if (isSave) {
                            SessionService.SetSession(ss);
                        }

                    } else {
                        // A rejected refresh leaves AccessToken, RefreshToken and ExpiredAt as
                        // they were.
                        return false;
                    }
                }

                return true;

            } catch (Exception ex) {
                // The exception is logged and the method falls through to return false, so callers
                // only ever see a bool.
                SystemLog.WriteError(ex, Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
            }

            return false;
        }
        /// <summary>
        /// Only one session may exist per server URL. An existing session for the same user is
        /// updated in place; a session for a different user on that server causes
        /// AccountNotMatched. A response other than OK gives NetworkError, and
        /// an exception gives Error.
        /// </summary>
        public static CommandStatus CreateSession(string accessToken, string refreshToken, int expiresIn, DateTime expiredAt,
            string serverUrl, string deviceKey, string temporaryKey, out Session session) {
            try {
                // The user is fetched with the new access token, and the user id the server
                // returns decides which local session is reused. The id passed in by the caller
                // does not.
                ResponseGetRuntimeUser response = AgentClient.GetRuntimeUser(accessToken, serverUrl);

                if (response.StatusCode == System.Net.HttpStatusCode.OK && response.Body != null) {
                    session = SessionService.FindSessionByServerUrlAndUserId(serverUrl, response.Body.User.UserId);

                    // Only when this user has no session yet, a session found by the temporary key
                    // is removed if it holds no licenses. A session that holds licenses is kept.
                    if (session == null) {
                        Session tempSession = SessionService.FindSessionByTemporaryKey(temporaryKey);
                        if (tempSession != null && tempSession.Licenses.Count == Constants.SessionObject.Zero) {
                            SessionService.UnsetSession(tempSession);
                        }
                    }

                    if (session == null) {
                        // This runs after that removal, so a license-free temporary session on
                        // this server no longer blocks the sign-in. Any session still left there
                        // belongs to another user.
                        if (SessionService.FindSessionsByServerUrl(serverUrl).Count > 0) {
                            session = null;
                            return CommandStatus.AccountNotMatched;
                        }

                        PribedexUser user = new() {
                            UserId = response.Body.User.UserId,
                            FirebaseUserId = response.Body.User.FirebaseUserId,
                            UserName = response.Body.User.UserName,
                            Email = response.Body.User.Email,
                            LicenseTeamId = response.Body.User.LicenseTeamId,
                            LicenseTeamName = response.Body.User.LicenseTeamName,
                            BuyerRole = response.Body.User.BuyerRole,
                            Metadata = response.Body.User.Metadata
                        };

                        // The "N" format gives 32 hex digits with no hyphens. The same id names
                        // the session's file in the session directory.
                        string sessionId = Guid.NewGuid().ToString("N");
                        string ssFile = Path.Combine(PribedexDirectory.Session, $"{sessionId}.txt");

                        Session newSession = new() {
                            SessionId = sessionId,
                            TemporaryKey = temporaryKey,
                            AccessToken = accessToken,
                            ExpiresIn = expiresIn,
                            ExpiredAt = expiredAt,
                            RefreshToken = refreshToken,
                            DeviceKey = deviceKey,
                            ServerUrl = serverUrl,
                            FilePath = ssFile,
                            Type = SessionType.Auth,
                            User = user,
                            Licenses = []
                        };

                        // The new session is saved before it is handed back, so a caller that
                        // fails later still leaves it on disk.
                        SessionService.SetSession(newSession);
                        session = newSession;

                    } else {
                        // The user record is replaced as a whole, and the tokens, keys and URL are
                        // overwritten. SessionId, FilePath and the Licenses list stay, so licenses
                        // survive a fresh sign-in.
                        session.User = new PribedexUser {
                            UserId = response.Body.User.UserId,
                            FirebaseUserId = response.Body.User.FirebaseUserId,
                            UserName = response.Body.User.UserName,
                            Email = response.Body.User.Email,
                            LicenseTeamId = response.Body.User.LicenseTeamId,
                            LicenseTeamName = response.Body.User.LicenseTeamName,
                            BuyerRole = response.Body.User.BuyerRole,
                            Metadata = response.Body.User.Metadata
                        };

                        session.TemporaryKey = temporaryKey;
                        session.AccessToken = accessToken;
                        session.ExpiresIn = expiresIn;
                        session.ExpiredAt = expiredAt;
                        session.RefreshToken = refreshToken;
                        session.DeviceKey = deviceKey;
                        session.ServerUrl = serverUrl;

                        SessionService.SetSession(session);
                    }

                    return CommandStatus.Succeed;
                }

                // Any status other than OK, or an OK with no body, ends here as NetworkError
                // without touching stored sessions.
                session = null;
                return CommandStatus.NetworkError;
            } catch (Exception ex) {
                SystemLog.WriteError(ex, Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
            }

            // Reached only after an exception has been logged. The out session is always null on
            // this path.
            session = null;
            return CommandStatus.Failed;
        }

        /// <summary>
        /// The local network is checked before any request. A 401 means bad credentials. For other
        /// failures, the server is pinged to tell an unreachable server (ApiConnectionError)
        /// from a server-side problem (NetworkError).
        /// </summary>
        public static CommandStatus Authentication(string email, string password, string serverUrl, string deviceKey, out Session session) {
            try {
                // Checking the local connection first avoids a request and a ping that could only
                // fail.
                if (!NetworkUtil.IsInternetAvailable()) {
                    session = null;
                    return CommandStatus.NoNetworkConnection;
                }

                ResponsePostRuntimeAccessToken createAccessToken = AgentClient.PostRuntimeAccessToken(email, password, serverUrl);

                if (createAccessToken.StatusCode == System.Net.HttpStatusCode.OK && createAccessToken.Body != null) {
                    // The expiry is built here as now plus ExpiresIn seconds. An empty temporary
                    // key is passed, so CreateSession's cleanup of temporary sessions depends on
                    // what the lookup finds for it.
                    return CreateSession(createAccessToken.Body.AccessToken, createAccessToken.Body.RefreshToken,
                        createAccessToken.Body.ExpiresIn, DateTimeUtil.UtcNow().AddSeconds(createAccessToken.Body.ExpiresIn),
                        serverUrl, deviceKey, string.Empty, out session);
                } else if (createAccessToken.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    session = null;
                    return CommandStatus.AccountNotMatched;
                } else {
                    // If the ping answers OK, the code drops out of the if and reaches the
                    // NetworkError return below. So a reachable server that refused the token
                    // request for a reason other than 401 counts as a network error.
                    if (AgentClient.Ping(serverUrl).StatusCode != System.Net.HttpStatusCode.OK) {
                        session = null;
                        return CommandStatus.ApiConnectionError;
                    }
                }
            } catch (Exception ex) {
                SystemLog.WriteError(ex, Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
            }

            session = null;
            return CommandStatus.NetworkError;
        }

        /// <summary>
        /// licenseIndex is the position in ss.Licenses of the license that now serves the
        /// application. It stays -1 on every path other than Succeed. The cached path works
        /// offline. The server path may change ss.Licenses, the session's timeout values and the
        /// trial registry date.
        /// </summary>
        public static CommandStatus Authorization(Session ss, string applicationId, string developerKey, string licenseType,
            string serverUrl, bool autoLogoutOnExit, string processName, string deviceKey, bool isFailureLogging, out int licenseIndex) {
            licenseIndex = -1;

            try {
                // Only licenses with IsAuthorized set are searched, and an application must match
                // both applicationId and developerKey. The first match is started, with the
                // session saved, and no network call is made.
                foreach (PribedexLicense license in ss.Licenses) {
                    if (license.IsAuthorized == false) {
                        continue;
                    }

                    foreach (PribedexApplication app in license.Applications) {
                        if (app.ApplicationId.Equals(applicationId) && app.DeveloperKey.Equals(developerKey)) {
                            StartApplication(ss, license, app, autoLogoutOnExit, processName, true);

                            licenseIndex = ss.Licenses.IndexOf(license);
                            return CommandStatus.Succeed;
                        }
                    }
                }

                // The network is checked only after the cache misses, so cached licenses still
                // work offline.
                if (!NetworkUtil.IsInternetAvailable()) {
                    return CommandStatus.NoNetworkConnection;
                }

                // This refresh saves the session when it renews the token. If it fails, the ping
                // below decides between ApiConnectionError and AccountError.
                if (RefreshAccessToken(ss)) {
                    var response = AgentClient.PostRuntimeLicenseToken(ss.AccessToken, developerKey, applicationId, deviceKey, licenseType, isFailureLogging, serverUrl);
                
                    // A 401 is retried once with a forced refresh. If that refresh fails, the
                    // first 401 response stays and is mapped below to LicenseError once the ping
                    // passes.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                        if (RefreshAccessToken(ss, isForcedUpdate: true)) {
                            // Retry
                            response = AgentClient.PostRuntimeLicenseToken(ss.AccessToken, developerKey, applicationId, deviceKey, licenseType, isFailureLogging, serverUrl);
                        }
                    }
                
                    if (response.StatusCode == System.Net.HttpStatusCode.OK && response.Body != null) {
                        DateTime dtTrialEndAt;
                
                        // Trial licenses pass the server's end date to the registry check with
                        // writing on, so the first trial for this application set and developer
                        // key records its end date.
                        if (response.Body.License.IsTrial) {
                            var returnTrialCheckUsed = CommandUtil.CheckUsedTrialAndChangeLicenseEndAt(developerKey, response.Body.License.ApplicationSetId, ParseUtil.StrToDateTime(response.Body.License.LicenseEndAt), true);
                            var returnValue = returnTrialCheckUsed.Item1;
                            dtTrialEndAt = returnTrialCheckUsed.Item2;
                
                            // The server's end date is replaced in the response only when the
                            // stored trial date cut it short. Both copies below then use the
                            // shortened date.
                            if (ParseUtil.StrToDateTime(response.Body.License.LicenseEndAt) != dtTrialEndAt) {
                                response.Body.License.LicenseEndAt = ParseUtil.DateTimeToStr(dtTrialEndAt);
                            }
                
                            // For a trial that is already used, the token is recorded in the
                            // returned-license history and deleted on the server. If the delete
                            // does not return NoContent, the license is still stored in the
                            // session with BorrowEndAt set to now. It is never passed to
                            // StartLicense, and the status from the trial check is returned.
                            if (returnValue != CommandStatus.Succeed) {
                                // Send Return Token
                                NorneTia.ReturnedLicenseHistoryFile.CreateFile(ss.Type, TokenType.StringToTokenType(response.Body.License.LicenseType), response.Body.LicenseToken, response.Body.License.LicenseName);
                                if (AgentClient.DeleteRuntimeLicenseToken(response.Body.LicenseToken, serverUrl).StatusCode != System.Net.HttpStatusCode.NoContent) {
                                    PribedexLicense tempLicense = new PribedexLicense {
                                        LicenseToken = response.Body.LicenseToken,
                                        LicenseId = response.Body.License.LicenseId,
                                        ApplicationSetId = response.Body.License.ApplicationSetId,
                                        LicenseName = response.Body.License.LicenseName,
                                        LicenseTokenType = TokenType.StringToTokenType(response.Body.License.LicenseType),
                                        LicenseStartAt = ParseUtil.StrToDateTime(response.Body.License.LicenseStartAt),
                                        LicenseEndAt = ParseUtil.StrToDateTime(response.Body.License.LicenseEndAt),
                                        BorrowEndAt = DateTimeUtil.UtcNow(),
                                        IsTrial = response.Body.License.IsTrial,
                                        IsAutoAttach = response.Body.License.AutoAttach,
                                        PerpetualLicenseId = response.Body.License.PerpetualLicenseId ?? string.Empty
                                    };
                
                                    foreach (Application app in response.Body.Applications) {
                                        tempLicense.Applications.Add(new PribedexApplication {
                                            ApplicationId = app.ApplicationId,
                                            ApplicationName = app.ApplicationName,
                                            Grade = app.Grade,
                                            DeveloperKey = developerKey
                                        });
                                    }
                
                                    // One entry per ApplicationSetId is kept. An existing entry is
                                    // replaced in place, so its index does not change.
                                    var indexLicenseTemp = ss.Licenses.Find(l => l.ApplicationSetId.Equals(tempLicense.ApplicationSetId));
                
                                    if (indexLicenseTemp == null) {
                                        ss.Licenses.Add(tempLicense);
                                    } else {
                                        int index = ss.Licenses.IndexOf(indexLicenseTemp);
                                        ss.Licenses[index] = tempLicense;
                                    }
                
                                    // Internal all save.
                                    SessionService.SetSession(ss);
                                }
                
                                return returnValue;
                            }
                        }
                
                        // A positive TimeoutSeconds turns the timeout on. Zero or a negative value
                        // turns it off and is still stored.
                        ss.IsValidTimeout = response.Body.TimeoutSeconds > 0 ? true : false;
                        ss.TimeoutSeconds = response.Body.TimeoutSeconds;
                
                        if (response.Body.LicenseTokenCacheDuration != null) {
                            // Only durations below 3600 seconds are taken. For example, 1800 is
                            // stored, while 7200 or null leave the previous value in place.
                            if (response.Body.LicenseTokenCacheDuration < 3600) {
                                ss.licenseTokenCacheDuration = (int)response.Body.LicenseTokenCacheDuration;
                            }
                        }

                        // BorrowEndAt starts at the current time, and the token is tagged with the
                        // caller's developer key through each application below.
                        PribedexLicense newLicense = new PribedexLicense {
                            LicenseToken = response.Body.LicenseToken,
                            LicenseId = response.Body.License.LicenseId,
                            ApplicationSetId = response.Body.License.ApplicationSetId,
                            LicenseName = response.Body.License.LicenseName,
                            LicenseTokenType = TokenType.StringToTokenType(response.Body.License.LicenseType),
                            LicenseStartAt = ParseUtil.StrToDateTime(response.Body.License.LicenseStartAt),
                            LicenseEndAt = ParseUtil.StrToDateTime(response.Body.License.LicenseEndAt),
                            BorrowEndAt = DateTimeUtil.UtcNow(),
                            IsTrial = response.Body.License.IsTrial,
                            IsAutoAttach = response.Body.License.AutoAttach,
                            PerpetualLicenseId = response.Body.License.PerpetualLicenseId ?? string.Empty
                        };
                
                        foreach (Application app in response.Body.Applications) {
                            newLicense.Applications.Add(new PribedexApplication {
                                ApplicationId = app.ApplicationId,
                                ApplicationName = app.ApplicationName,
                                Grade = app.Grade,
                                DeveloperKey = developerKey
                            });
                        }
                
                        // Every application in the new license whose id matches is started without
                        // saving. The single save happens in StartLicense below.
                        foreach (PribedexApplication app in newLicense.Applications) {
                            if (app.ApplicationId.Equals(applicationId)) {
                                StartApplication(ss, newLicense, app, autoLogoutOnExit, processName, false);
                            }
                        }
                
                        // An existing entry with the same ApplicationSetId is overwritten at its
                        // position. Otherwise the new license is appended.
                        PribedexLicense licenseTemp = ss.Licenses.Find(l => l.ApplicationSetId.Equals(newLicense.ApplicationSetId));
                
                        if (licenseTemp == null) {
                            ss.Licenses.Add(newLicense);
                        } else {
                            int index = ss.Licenses.IndexOf(licenseTemp);
                            ss.Licenses[index] = newLicense;
                        }
                
                        // Internal all save.
                        StartLicense(ss, newLicense, true);
                
                        // IndexOf finds the object just placed, either the appended one or the one
                        // at the replaced position.
                        licenseIndex = ss.Licenses.IndexOf(newLicense);
                
                        return CommandStatus.Succeed;
                
                    } else {
                        // The ping runs before the status mapping, so an unreachable server is
                        // reported as ApiConnectionError whatever status the license call
                        // returned.
                        if (AgentClient.Ping(ss.ServerUrl).StatusCode != System.Net.HttpStatusCode.OK) {
                            return CommandStatus.ApiConnectionError;
                        }
                
                        if (response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed) {
                            return CommandStatus.ApplicationNotFound;
                        } else if (response.StatusCode == System.Net.HttpStatusCode.NotAcceptable) {
                            return CommandStatus.LicenseExpired;
                        } else if (response.StatusCode == System.Net.HttpStatusCode.Conflict) {
                            return CommandStatus.ConcurrentUsed;
                        } else if (response.StatusCode == System.Net.HttpStatusCode.Locked) {
                            return CommandStatus.LicenseNotAvailable;
                        } else if (response.StatusCode == System.Net.HttpStatusCode.FailedDependency) {
                            return CommandStatus.LicenseNotFound;
                        } else if (response.StatusCode == System.Net.HttpStatusCode.UpgradeRequired) {
                            return CommandStatus.BorrowedLicense;
                        } else if (response.StatusCode == System.Net.HttpStatusCode.UnavailableForLegalReasons) {
                            return CommandStatus.Invalidate;
                        }
                
                        // Any status not listed above ends here, including a 401 left after the
                        // retry.
                        return CommandStatus.LicenseError;
                    }
                
                } else {
                    // Reached when the token refresh failed, for example with an empty refresh
                    // token or a rejected refresh.
                    if (AgentClient.Ping(ss.ServerUrl).StatusCode != System.Net.HttpStatusCode.OK) {
                        return CommandStatus.ApiConnectionError;
                    }

                    return CommandStatus.AccountError;
                }
            } catch (Exception ex) {
                SystemLog.WriteError(ex, Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
            }

            // Reached only after an exception is logged. licenseIndex keeps -1, but licenses
            // started before the exception stay in memory.
            return CommandStatus.Failed;
        }

        /// <summary>
        /// Checks a trial given as JSON and sets its start and end dates from the current UTC time.
        /// It fails when no application has applicationId, when the token type is not Trial, when
        /// TrialNumber is not above Constants.Trial.Zero, or when the term unit is unknown. The
        /// registry check then runs without writing, which may shorten the end date.
        /// </summary>
        public static CommandStatus ValidateTrial(string applicationId, string content, out Trial trial) {
            try {
                // A null parse result is turned into an exception, so it takes the catch path and
                // the out trial becomes an empty Trial.
                Trial? t = ParseUtil.JsonToObject<Trial>(content);

                if (t == null) {
                    throw new Exception("Trial command error");
                }

                trial = t;

                bool find = false;

                foreach (PribedexApplication app in trial.License.Applications) {
                    if (app.ApplicationId.Equals(applicationId)) {
                        find = true;
                        break;
                    }
                }

                // Because this returns when no application matched, Applications holds at least
                // one entry by the time index 0 is read further down.
                if (!find) {
                    SystemLog.WriteError("ApplicationId error", Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
                    return CommandStatus.Failed;
                }

                if (!trial.License.LicenseTokenType.CompareNoCase(TokenType.Trial)) {
                    SystemLog.WriteError("LicenseTokenType error", Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
                    return CommandStatus.Failed;
                }

                if (trial.TrialNumber <= Constants.Trial.Zero) {
                    SystemLog.WriteError("TrialNumber error", Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
                    return CommandStatus.Failed;
                }

                // The term is counted from a single read of UTC now, so start and end agree.
                DateTime dt = DateTimeUtil.UtcNow();

                // TrialTermUnit Values(min, hour, day, week, month)
                if (trial.TrialTermUnit.CompareNoCase(TrialTermUnit.Min)) {
                    DateTime dtValue = dt.AddMinutes(trial.TrialNumber);
                    trial.License.LicenseStartAt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                    trial.License.LicenseEndAt = new DateTime(dtValue.Year, dtValue.Month, dtValue.Day, dtValue.Hour, dtValue.Minute, dtValue.Second);
                } else if (trial.TrialTermUnit.CompareNoCase(TrialTermUnit.Hour)) {
                    DateTime dtValue = dt.AddHours(trial.TrialNumber);
                    trial.License.LicenseStartAt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                    trial.License.LicenseEndAt = new DateTime(dtValue.Year, dtValue.Month, dtValue.Day, dtValue.Hour, dtValue.Minute, dtValue.Second);
                } else if (trial.TrialTermUnit.CompareNoCase(TrialTermUnit.Day)) {
                    // Day, week and month terms are widened to whole days. The start is set to the
                    // Constants.Trial start hour, minute and second on today's date. The end uses
                    // the Constants.Trial end hour, minute and second on the last date. For
                    // example, with today the 5th and 3 days, the last date is the 8th.
                    DateTime dtValue = dt.AddDays(trial.TrialNumber);
                    trial.License.LicenseStartAt = new DateTime(dt.Year, dt.Month, dt.Day, Constants.Trial.StartAtZero, Constants.Trial.StartAtZero, Constants.Trial.StartAtZero);
                    trial.License.LicenseEndAt = new DateTime(dtValue.Year, dtValue.Month, dtValue.Day, Constants.Trial.EndAt23Hours, Constants.Trial.EndAt59Min, Constants.Trial.EndAt59Sec);
                } else if (trial.TrialTermUnit.CompareNoCase(TrialTermUnit.Week)) {
                    // Weeks are counted as TrialNumber times Constants.Duration.DaysInWeek days.
                    DateTime dtValue = dt.AddDays(trial.TrialNumber * Constants.Duration.DaysInWeek);
                    trial.License.LicenseStartAt = new DateTime(dt.Year, dt.Month, dt.Day, Constants.Trial.StartAtZero, Constants.Trial.StartAtZero, Constants.Trial.StartAtZero);
                    trial.License.LicenseEndAt = new DateTime(dtValue.Year, dtValue.Month, dtValue.Day, Constants.Trial.EndAt23Hours, Constants.Trial.EndAt59Min, Constants.Trial.EndAt59Sec);
                } else if (trial.TrialTermUnit.CompareNoCase(TrialTermUnit.Month)) {
                    // AddMonths keeps the day of the month where it can and otherwise uses the
                    // last valid day. For example, Jan 31 plus one month gives the end of
                    // February.
                    DateTime dtValue = dt.AddMonths(trial.TrialNumber);
                    trial.License.LicenseStartAt = new DateTime(dt.Year, dt.Month, dt.Day, Constants.Trial.StartAtZero, Constants.Trial.StartAtZero, Constants.Trial.StartAtZero);
                    trial.License.LicenseEndAt = new DateTime(dtValue.Year, dtValue.Month, dtValue.Day, Constants.Trial.EndAt23Hours, Constants.Trial.EndAt59Min, Constants.Trial.EndAt59Sec);
                } else {
                    // error
                    SystemLog.WriteError("TrialTermUnit error", Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
                    return CommandStatus.Failed;
                }

                // The registry key uses the first application's developer key. With writing off, a
                // trial that has no record gets nothing written here.
                var returnTrialCheckUsed = CommandUtil.CheckUsedTrialAndChangeLicenseEndAt(trial.License.Applications[0].DeveloperKey, trial.License.ApplicationSetId, trial.License.LicenseEndAt, false);
                var returnValue = returnTrialCheckUsed.Item1;
                var newTrialEndAt = returnTrialCheckUsed.Item2;

                // On TrialAlreadyUsed, the out trial keeps the dates computed above.
                if (returnValue != CommandStatus.Succeed) {
                    return returnValue;
                }

                // When the stored date cut the trial short, BorrowEndAt is also pulled back so it
                // never runs past the new end.
                if (DateTimeUtil.NotEquals(trial.License.LicenseEndAt, newTrialEndAt)) {
                    trial.License.LicenseEndAt = newTrialEndAt;

                    if (DateTimeUtil.LessThan(newTrialEndAt, trial.License.BorrowEndAt)) {
                        trial.License.BorrowEndAt = newTrialEndAt;
                    }
                }

                return CommandStatus.Succeed;
            } catch (Exception ex) {
                SystemLog.WriteError(ex, Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
            }

            // The out parameter must be set on this path, so it gets a new empty Trial.
            trial = new Trial();
            return CommandStatus.Failed;
        }

        /// <summary>
        /// Marks the license as in use: authorized, status Use, a fresh TokenStartAt and TokenEndAt
        /// cleared. The fields are set before the optional save so the saved file holds them. The
        /// license log gets status, or Succeed when it is null.
        /// </summary>
        public static void StartLicense(Session session, PribedexLicense license, bool isSave, CommandStatus? status = null) {
            license.IsAuthorized = true;
            license.LicenseTokenStatus = LicenseTokenStatusValue.Use;
            license.TokenStartAt = DateTimeUtil.UtcNow();
            license.TokenEndAt = null;

            if (isSave) {
                SessionService.SetSession(session);
            }

            LogManager.WriteLicenseLog(status ?? CommandStatus.Succeed, session, license);
        }

        /// <summary>
        /// Every application still in use is ended with isSave false, so the session is written
        /// once at the end. The log status defaults to Terminated.
        /// </summary>
        public static void EndLicense(Session session, PribedexLicense license, string licenseTokenStatus, bool isSave, CommandStatus? status = null) {
            license.IsAuthorized = false;
            license.LicenseTokenStatus = licenseTokenStatus;
            license.TokenEndAt = DateTimeUtil.UtcNow();

            foreach (PribedexApplication app in license.Applications) {
                if (app.IsUsing) {
                    EndApplication(session, license, app, false);
                }
            }

            if (isSave) {
                SessionService.SetSession(session);
            }
            LogManager.WriteLicenseLog(status ?? CommandStatus.Terminated, session, license);
        }

        /// <summary>
        /// The access token is refreshed without saving, and its result is ignored. When isSave is
        /// true, the single SetSession below also stores any new tokens. The usage log is written
        /// whether or not the session was saved.
        /// </summary>
        public static void StartApplication(Session session, PribedexLicense license, PribedexApplication application, bool autoLogoutOnExit, string processName, bool isSave) {
            application.IsUsing = true;
            application.AutoLogoutOnExit = autoLogoutOnExit;
            application.ProcessName = processName;
            application.UsageStartAt = DateTimeUtil.UtcNow();
            application.UsageEndAt = null;

            RefreshAccessToken(session, false);

            if (isSave) {
                SessionService.SetSession(session);
            }
            LogManager.WriteUsageLog(session, license, application);
        }

        /// <summary>
        /// Clears IsUsing and stamps UsageEndAt. ProcessName and AutoLogoutOnExit are left as they
        /// were. The token refresh, save and log work as in StartApplication.
        /// </summary>
        public static void EndApplication(Session session, PribedexLicense license, PribedexApplication application, bool isSave) {
            application.IsUsing = false;
            application.UsageEndAt = DateTimeUtil.UtcNow();

            RefreshAccessToken(session, false);

            if (isSave) {
                SessionService.SetSession(session);
            }

            LogManager.WriteUsageLog(session, license, application);
        }

        public static void ShowBalloon(string developerKey, string applicationId) {
            try {
                // Any exception from the balloon call is logged and not passed on to the caller.
                NorneTia.Balloon.SetBalloonInfo(developerKey, applicationId);
            } catch (Exception ex) {
                SystemLog.WriteError(ex, Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
            }
        }

        /// <summary>
        /// The registry keeps one date per applicationSetId and developerKey: the end date of the
        /// first trial that was granted. If that date has passed, the trial counts as used and the
        /// caller gets TrialAlreadyUsed with licenseEndAt unchanged. If it is still
        /// ahead but earlier than licenseEndAt, the end is cut back to it. For example, with a
        /// stored end of day 20, a request ending day 30 and today day 15, the result is day 20.
        /// With no record and writeRegFlag false, nothing is written and licenseEndAt comes back
        /// unchanged.
        /// </summary>
        public static (CommandStatus, DateTime) CheckUsedTrialAndChangeLicenseEndAt(string developerKey, string applicationSetId, DateTime licenseEndAt, bool writeRegFlag) {
            // The stored date is read first. The branches that follow run in order, so a passed
            // date is caught as already used before any shortening is tried.
            DateTime? firstTrialDateTime = SessionRegistry.ReadTermDateFrom(applicationSetId, developerKey);

            if (firstTrialDateTime == null && writeRegFlag == true) {
                // Only on the first trial with writing on, the requested end date becomes the
                // stored date, and it is returned unchanged.
                SessionRegistry.WriteTermDateFrom(applicationSetId, developerKey, licenseEndAt);
                
            } else if (firstTrialDateTime != null && firstTrialDateTime.Value.LessThan(DateTimeUtil.UtcNow())) {
                // not modify
                SystemLog.WriteError("Trial Already Used error", Constants.File.Path(), Constants.Method.GetCurrentMethodName(), Constants.Method.GetCurrentLine());
                return (CommandStatus.TrialAlreadyUsed, licenseEndAt);

            } else if (firstTrialDateTime != null && firstTrialDateTime.Value.LessThan(licenseEndAt)) {
                // The stored date is still ahead but earlier than the request, so it replaces the
                // requested end.
                return (CommandStatus.Succeed, firstTrialDateTime.Value);
            }

            return (CommandStatus.Succeed, licenseEndAt);
        }
        /// <summary>
        /// Tries the delete up to three times and stops at the first NoContent. It sleeps
        /// Const.Interval1 after each failed try, the last one included, and returns the final
        /// response. Exceptions from AgentClient are not caught here. Authorization calls
        /// AgentClient.DeleteRuntimeLicenseToken directly, not this wrapper.
        /// </summary>
        public static ResponseDeleteRuntimeLicenseToken DeleteRuntimeLicenseToken(string licenseToken, string serverUrl) {
            // The loop always runs at least once, so this empty response is always replaced before
            // it is returned.
            ResponseDeleteRuntimeLicenseToken response = new ResponseDeleteRuntimeLicenseToken();

            for (int i = 0; i < 3; i++) {
                response = AgentClient.DeleteRuntimeLicenseToken(licenseToken, serverUrl);
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent) {
                    return response;
                }
                Thread.Sleep(Const.Interval1);
            }

            return response;
        }
    }
}
