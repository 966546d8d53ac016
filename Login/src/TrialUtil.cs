/*
 * Activates a trial license from a license file for a given application. UseTrial first checks
 * that the file exists and reads its whole text as the license key. It then asks the command
 * client to validate the key and shows the returned license details for confirmation. Only after
 * the user presses OK does it import the trial with the session, device and server values. Each
 * stage stops at the first failure, shows a warning and returns a status to the caller.
 */
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using NorneTia;
using NorneTia.Model.Command;
using CommonUtil;
using Login;

namespace Login
{
    /// <summary>
    /// Utility class for trial licenses.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class TrialUtil
    {
        /// <summary>
        /// Use trial license.
        /// </summary>
        /// <param name="key">Temporary key.</param>
        /// <param name="filePath">File path of trial license.</param>
        /// <param name="applicationId">Application ID.</param>
        /// <param name="autoLogoutOnExit">Status of automatic logout.</param>
        /// <param name="processName">Name of login process.</param>
        /// <param name="serverUrl">URL of authentication server.</param>
        /// <param name="deviceKey">Device key.</param>
        /// <returns>Process status.</returns>
        public static CommandStatus UseTrial(string key, string filePath, string applicationId,
            bool autoLogoutOnExit, string processName, string serverUrl, string deviceKey)
        {
            // A missing file returns Failed without contacting the command client.
            if (!File.Exists(filePath))
            {
                System.Windows.MessageBox.Show(Properties.Resources.MessageNotExistsTrialFile,
                    Properties.Resources.MessageBoxTitle,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return CommandStatus.Failed;
            }

            string licenseKey;
            // Read a license key.
            using (var sr = new StreamReader(filePath))
            {
                // ReadToEnd returns the full text unchanged, including any trailing line break,
                // and that text is sent as the key.
                licenseKey = sr.ReadToEnd();
            }

            var responseValidateTrialFile = CommandClient.ValidateTrialFile(licenseKey, applicationId);
            if (responseValidateTrialFile.Status != CommandStatus.Succeed)
            {
                System.Windows.MessageBox.Show(Properties.Resources.MessageInvalidTrialFile,
                    Properties.Resources.MessageBoxTitle,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // The validator's own non-Succeed status is returned rather than a generic Failed.
                return responseValidateTrialFile.Status; // Invalid file.
            }

            // An unrecognised TermUnit leaves term empty, so the message shows the number with no
            // unit. A unit matching TrialTermUnit.Day with TrialNumber 30 gives "30" plus the
            // UnitDay resource.
            var term = string.Empty;
            if (responseValidateTrialFile.TermUnit.CompareNoCase(TrialTermUnit.Min))
            {
                term = Properties.Resources.UnitMinute;
            }
            else if (responseValidateTrialFile.TermUnit.CompareNoCase(TrialTermUnit.Hour))
            {
                term = Properties.Resources.UnitHour;
            }
            else if (responseValidateTrialFile.TermUnit.CompareNoCase(TrialTermUnit.Day))
            {
                term = Properties.Resources.UnitDay;
            }
            else if (responseValidateTrialFile.TermUnit.CompareNoCase(TrialTermUnit.Week))
            {
                term = Properties.Resources.UnitWeek;
            }
            else if (responseValidateTrialFile.TermUnit.CompareNoCase(TrialTermUnit.Month))
            {
                term = Properties.Resources.UnitMonth;
            }

            // The values go to Build in this order: license name, trial number, unit, start and
            // end. The dates use the invariant "yyyy/MM/dd HH:mm" form, so they look the same
            // under every culture.
            if (System.Windows.MessageBox.Show(Properties.Resources.MessageConfirmationTrial.Build(
                    responseValidateTrialFile.LicenseName, responseValidateTrialFile.TrialNumber.ToString(), term,
                    responseValidateTrialFile.LicenseStartAt.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture),
                    responseValidateTrialFile.LicenseEndAt.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)),
                Properties.Resources.MessageBoxTitle,
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                // ImportTrialFile takes the device key before the server URL, the reverse of this
                // method's parameter order.
                var response = CommandClient.ImportTrialFile(key, licenseKey, applicationId,
                    autoLogoutOnExit, processName, deviceKey, serverUrl);

                if (response.Status != CommandStatus.Succeed)
                {
                    // An import failure shows a fixed-text warning rather than a resource string,
                    // then returns the import status.
                    System.Windows.MessageBox.Show("体験版ライセンスの有効化に失敗しました。",
                        Properties.Resources.MessageBoxTitle,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return response.Status;
                }

                return CommandStatus.Succeed;
            }
            // Cancel, or closing the box, returns Failed, the same status as a missing file.
            return CommandStatus.Failed; // Cancel.
        }
    }
}
