// Stand-in for the CredentialManagement library, which no registry serves. It holds only the
// members DraleTra calls and hands the work on to Meziantou.Framework.Win32.CredentialManager,
// which reads, writes and prompts through the Windows credential store.
using System.Net;
using System.Runtime.Versioning;
using System.Security;
using Meziantou.Framework.Win32;
using MzCredentialType = Meziantou.Framework.Win32.CredentialType;

namespace CredentialManagement
{
    public enum CredentialType { Generic = 1, DomainPassword = 2 }

    public enum PersistanceType { Session = 1, LocalComputer = 2, Enterprise = 3 }

    public enum DialogResult { None = 0, OK = 1, Cancel = 2 }

    [SupportedOSPlatform("windows")]
    public class Credential
    {
        public string Target { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public SecureString SecurePassword { get; set; } = new();
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistanceType PersistanceType { get; set; } = PersistanceType.Session;

        public bool Load()
        {
            var credential = CredentialManager.ReadCredential(Target, (MzCredentialType)Type);
            if (credential == null)
            {
                return false;
            }
            Username = credential.UserName ?? string.Empty;
            SecurePassword = new NetworkCredential(string.Empty, credential.Password ?? string.Empty).SecurePassword;
            return true;
        }

        public bool Save()
        {
            try
            {
                CredentialManager.WriteCredential(Target, Username, new NetworkCredential(string.Empty, SecurePassword).Password,
                    (CredentialPersistence)(int)PersistanceType, (MzCredentialType)Type);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    public class VistaPrompt : IDisposable
    {
        public string Domain { get; set; } = string.Empty;
        public bool GenericCredentials { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public bool ShowSaveCheckBox { get; set; }
        public bool SaveChecked { get; private set; }
        public string Username { get; private set; } = string.Empty;
        public SecureString SecurePassword { get; private set; } = new();

        public DialogResult ShowDialog()
        {
            // GenericCredentials is never passed to the prompt in this stub, while the library's
            // VistaPrompt uses it to ask Windows for a generic credential rather than a Windows
            // logon.
            var result = CredentialManager.PromptForCredentials(IntPtr.Zero, Message, Title, Username, null,
                ShowSaveCheckBox ? CredentialSaveOption.Unselected : CredentialSaveOption.Hidden);
            if (result == null)
            {
                return DialogResult.Cancel;
            }
            Username = result.UserName;
            SecurePassword = new NetworkCredential(string.Empty, result.Password).SecurePassword;
            SaveChecked = result.CredentialSaved == CredentialSaveOption.Selected;
            return DialogResult.OK;
        }

        public void Dispose()
        {
            SecurePassword.Dispose();
        }
    }
}
