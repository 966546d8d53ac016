/*
 * Row types bound to the console's user and license trees: a UserRow holds its LicenseRows, and
 * each LicenseRow holds its ApplicationRows. Every property setter goes through Row.Set, so the
 * bound view refreshes when a row is changed in place.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Console
{
    /// <summary>
    /// Base of the tree rows: they change in place, so each change is told to the bindings.
    /// </summary>
    public abstract class Row : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged with the calling property's name, which
        /// CallerMemberName supplies. Old and new values are not compared, so assigning an
        /// unchanged value still notifies.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>ユーザー行 (UserView)</summary>
    public class UserRow : Row
    {
        /// <summary>
        /// All strings start empty rather than null, so bound text never sees null unless a caller
        /// assigns it.
        /// </summary>
        private string _sessionId = string.Empty, _userId = string.Empty, _userName = string.Empty, _email = string.Empty, _serverUrl = string.Empty;
        private bool _isSelected;

        public string SessionId { get => _sessionId; set => Set(ref _sessionId, value); }
        public string UserId { get => _userId; set => Set(ref _userId, value); }
        public string UserName { get => _userName; set => Set(ref _userName, value); }
        public string Email { get => _email; set => Set(ref _email, value); }
        public string ServerUrl { get => _serverUrl; set => Set(ref _serverUrl, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
        /// <summary>
        /// Get-only and created with the row, so callers add and remove child rows in this
        /// collection instead of replacing it. Its own collection events keep the nested list in
        /// step.
        /// </summary>
        public ObservableCollection<LicenseRow> LicenseRows { get; } = new();
    }

    /// <summary>ライセンス行 (LicenseView)</summary>
    public class LicenseRow : Row
    {
        /// <summary>
        /// Authorized (a string) and IsAuthorized (a bool) are separate fields, and nothing here
        /// keeps them consistent.
        /// </summary>
        private string _sessionId = string.Empty, _licenseId = string.Empty, _applicationSetId = string.Empty, _licenseName = string.Empty;
        private string _authorized = string.Empty, _licenseTokenType = string.Empty, _licenseType = string.Empty, _expiration = string.Empty;
        private bool _isAuthorized;

        /// <summary>
        /// Each row level carries its own SessionId because rows hold no reference to their parent
        /// row.
        /// </summary>
        public string SessionId { get => _sessionId; set => Set(ref _sessionId, value); }
        public string LicenseId { get => _licenseId; set => Set(ref _licenseId, value); }
        public string ApplicationSetId { get => _applicationSetId; set => Set(ref _applicationSetId, value); }
        public string LicenseName { get => _licenseName; set => Set(ref _licenseName, value); }
        public string Authorized { get => _authorized; set => Set(ref _authorized, value); }
        public bool IsAuthorized { get => _isAuthorized; set => Set(ref _isAuthorized, value); }
        public string LicenseTokenType { get => _licenseTokenType; set => Set(ref _licenseTokenType, value); }
        public string LicenseType { get => _licenseType; set => Set(ref _licenseType, value); }
        public string Expiration { get => _expiration; set => Set(ref _expiration, value); }
        public ObservableCollection<ApplicationRow> ApplicationRows { get; } = new();
    }

    /// <summary>アプリケーション行 (LicenseView の子)</summary>
    public class ApplicationRow : Row
    {
        /// <summary>
        /// Carries SessionId, ApplicationSetId and LicenseTokenType itself, since the row has no
        /// link back to its LicenseRow.
        /// </summary>
        private string _sessionId = string.Empty, _applicationSetId = string.Empty, _licenseTokenType = string.Empty;
        private string _applicationId = string.Empty, _applicationName = string.Empty, _isUsing = string.Empty;
        private bool _isAuthorized;

        public string SessionId { get => _sessionId; set => Set(ref _sessionId, value); }
        public string ApplicationSetId { get => _applicationSetId; set => Set(ref _applicationSetId, value); }
        public string LicenseTokenType { get => _licenseTokenType; set => Set(ref _licenseTokenType, value); }
        public string ApplicationId { get => _applicationId; set => Set(ref _applicationId, value); }
        public string ApplicationName { get => _applicationName; set => Set(ref _applicationName, value); }
        /// <summary>
        /// IsUsing is a string, unlike the IsAuthorized flag beside it.
        /// </summary>
        public string IsUsing { get => _isUsing; set => Set(ref _isUsing, value); }
        public bool IsAuthorized { get => _isAuthorized; set => Set(ref _isAuthorized, value); }
    }
}
