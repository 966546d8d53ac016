/*
 * Sets a command response's Status and Message in one step: the given status is copied onto the
 * response, then a switch picks the text for it from Melvania.Properties.Resources. Cases cover
 * input-validation limits, Pribedex, network, account and license errors, and outcomes such as
 * Cancel, Timeout and FileAuth. Two branches differ from the rest: None clears Message to an empty
 * string, and a status with no case is rewritten to Failed with the failure text. Every branch
 * assigns Message, so no earlier text survives the call.
 */
namespace NorneTia.Model.Command;

/// <summary>
/// Turns a command status into the user message stored in the response. Every text comes from the
/// Melvania resources.
/// </summary>
public static class CommandStatusUtil
{
    /// <summary>
    /// Extension method, called as response.CommandStatusAssembler(status); it changes the response
    /// in place and returns nothing, so callers read the result from response.Status and
    /// response.Message. A null response throws NullReferenceException at the first assignment.
    /// </summary>
    public static void CommandStatusAssembler(this CommandResponseBase response, CommandStatus status)
    {
        // Status is stored before the switch so each listed case only has to set Message; only the
        // default branch overwrites it again.
        response.Status = status;

        // Example: LicenseExpired leaves Status as LicenseExpired and sets Message to
        // CommandStatusLicenseExpired; each branch breaks, so exactly one text is assigned.
        switch (status)
        {
            // Succeed also gets a resource text; only None sets Message to string.Empty directly.
            case CommandStatus.Succeed:
                response.Message = Melvania.Properties.Resources.CommandStatusSucceed;
                break;

            // The default branch reuses this same text, so an explicit Failed and an unhandled
            // status read alike.
            case CommandStatus.Failed:
                response.Message = Melvania.Properties.Resources.CommandStatusFailed;
                break;

            // The cases up to ServerUrlFormatError cover input checks: the seven limit statuses
            // match, field for field, the seven inputs carried by CommandRequestValidateInput,
            // each with its own text.
            case CommandStatus.InvalidInput:
                response.Message = Melvania.Properties.Resources.CommandStatusInvalidInput;
                break;

            case CommandStatus.DeveloperKeyLimitError:
                response.Message = Melvania.Properties.Resources.CommandStatusDeveloperKeyLimitError;
                break;

            case CommandStatus.ApplicationIdLimitError:
                response.Message = Melvania.Properties.Resources.CommandStatusApplicationIdLimitError;
                break;

            case CommandStatus.EmailAddressLimitError:
                response.Message = Melvania.Properties.Resources.CommandStatusEmailAddressLimitError;
                break;

            // Email address is one of two inputs with a separate format error, so a badly shaped
            // value is told apart from a limit error; server URL is the other.
            case CommandStatus.EmailAddressFormatError:
                response.Message = Melvania.Properties.Resources.CommandStatusEmailAddressFormatError;
                break;

            case CommandStatus.PasswordLimitError:
                response.Message = Melvania.Properties.Resources.CommandStatusPasswordLimitError;
                break;

            case CommandStatus.ProcessNameLimitError:
                response.Message = Melvania.Properties.Resources.CommandStatusProcessNameLimitError;
                break;

            case CommandStatus.BorrowTermDateLimitError:
                response.Message = Melvania.Properties.Resources.CommandStatusBorrowTermDateLimitError;
                break;

            case CommandStatus.ServerUrlLimitError:
                response.Message = Melvania.Properties.Resources.CommandStatusServerUrlLimitError;
                break;

            case CommandStatus.ServerUrlFormatError:
                response.Message = Melvania.Properties.Resources.CommandStatusServerUrlFormatError;
                break;

            // Each Pribedex status gets its own text, so the user can tell NotFound, ConnectionError,
            // CompatibilityError and SignatureError apart.
            case CommandStatus.PribedexError:
                response.Message = Melvania.Properties.Resources.CommandStatusPribedexError;
                break;

            case CommandStatus.PribedexNotFound:
                response.Message = Melvania.Properties.Resources.CommandStatusPribedexNotFound;
                break;

            case CommandStatus.PribedexConnectionError:
                response.Message = Melvania.Properties.Resources.CommandStatusPribedexConnectionError;
                break;

            case CommandStatus.PribedexCompatibilityError:
                response.Message = Melvania.Properties.Resources.CommandStatusPribedexCompatibilityError;
                break;

            case CommandStatus.PribedexSignatureError:
                response.Message = Melvania.Properties.Resources.CommandStatusPribedexSignatureError;
                break;

            case CommandStatus.PribedexConsoleNotFound:
                response.Message = Melvania.Properties.Resources.CommandStatusPribedexConsoleNotFound;
                break;

            // Network failures are split four ways, from a general NetworkError to
            // ProxyAuthenticationRequired, and each gets its own message.
            case CommandStatus.NetworkError:
                response.Message = Melvania.Properties.Resources.CommandStatusNetworkError;
                break;

            case CommandStatus.NoNetworkConnection:
                response.Message = Melvania.Properties.Resources.CommandStatusNoNetworkConnection;
                break;

            case CommandStatus.ApiConnectionError:
                response.Message = Melvania.Properties.Resources.CommandStatusApiConnectionError;
                break;

            case CommandStatus.ProxyAuthenticationRequired:
                response.Message = Melvania.Properties.Resources.CommandStatusProxyAuthenticationRequired;
                break;

            // Account statuses: a general error, an account not found, one that does not match,
            // and a missing authentication file.
            case CommandStatus.AccountError:
                response.Message = Melvania.Properties.Resources.CommandStatusAccountError;
                break;

            case CommandStatus.AccountNotFound:
                response.Message = Melvania.Properties.Resources.CommandStatusAccountNotFound;
                break;

            case CommandStatus.AccountNotMatched:
                response.Message = Melvania.Properties.Resources.CommandStatusAccountNotMatched;
                break;

            case CommandStatus.AuthenticationFileNotFound:
                response.Message = Melvania.Properties.Resources.CommandStatusAuthenticationFileNotFound;
                break;

            // License statuses run from here down to Unauthorized, each with its own text.
            case CommandStatus.LicenseError:
                response.Message = Melvania.Properties.Resources.CommandStatusLicenseError;
                break;

            case CommandStatus.LicenseNotFound:
                response.Message = Melvania.Properties.Resources.CommandStatusLicenseNotFound;
                break;

            case CommandStatus.LicenseExpired:
                response.Message = Melvania.Properties.Resources.CommandStatusLicenseExpired;
                break;

            case CommandStatus.LicenseNotAvailable:
                response.Message = Melvania.Properties.Resources.CommandStatusLicenseNotAvailable;
                break;

            case CommandStatus.ApplicationNotFound:
                response.Message = Melvania.Properties.Resources.CommandStatusApplicationNotFound;
                break;

            case CommandStatus.Invalidate:
                response.Message = Melvania.Properties.Resources.CommandStatusInvalidate;
                break;

            case CommandStatus.AttachedLicenseNotFound:
                response.Message = Melvania.Properties.Resources.CommandStatusAttachedLicenseNotFound;
                break;

            case CommandStatus.TrialAlreadyUsed:
                response.Message = Melvania.Properties.Resources.CommandStatusTrialAlreadyUsed;
                break;

            case CommandStatus.ConcurrentUsed:
                response.Message = Melvania.Properties.Resources.CommandStatusConcurrentUsed;
                break;

            case CommandStatus.BorrowedLicense:
                response.Message = Melvania.Properties.Resources.CommandStatusBorrowedLicense;
                break;

            case CommandStatus.UsedActivationFile:
                response.Message = Melvania.Properties.Resources.CommandStatusUsedActivationFile;
                break;

            case CommandStatus.Terminated:
                response.Message = Melvania.Properties.Resources.CommandStatusTerminated;
                break;

            case CommandStatus.Unauthorized:
                response.Message = Melvania.Properties.Resources.CommandStatusUnauthorized;
                break;

            // None is the one handled status that gets no resource text: Message becomes
            // string.Empty and Status stays None, so passing None clears a response's message.
            case CommandStatus.None:
                response.Message = string.Empty;
                break;

            case CommandStatus.FileAuth:
                response.Message = Melvania.Properties.Resources.CommandStatusFileAuth;
                break;

            case CommandStatus.Cancel:
                response.Message = Melvania.Properties.Resources.CommandStatusCancel;
                break;

            case CommandStatus.Timeout:
                response.Message = Melvania.Properties.Resources.CommandStatusTimeout;
                break;

            // A status with no case, such as an integer cast to CommandStatus that no label
            // matches, ends up as Failed with the failure text; a new enum member needs its own
            // case here or it is reported as Failed.
            default:
                response.Status = CommandStatus.Failed;
                response.Message = Melvania.Properties.Resources.CommandStatusFailed;
                break;
        }
    }
}
