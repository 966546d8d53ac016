namespace Melvania.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public partial class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Melvania.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての検索リソースの
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   &quot;close&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CaptionClose {
            get {
                return ResourceManager.GetString("CaptionClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;OK&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CaptionOK {
            get {
                return ResourceManager.GetString("CaptionOK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Period:&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CaptionPeriod {
            get {
                return ResourceManager.GetString("CaptionPeriod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Please select date&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CaptionPleaseSelectDate {
            get {
                return ResourceManager.GetString("CaptionPleaseSelectDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Account Error&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusAccountError {
            get {
                return ResourceManager.GetString("CommandStatusAccountError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Account not found.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusAccountNotFound {
            get {
                return ResourceManager.GetString("CommandStatusAccountNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Account values do not match.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusAccountNotMatched {
            get {
                return ResourceManager.GetString("CommandStatusAccountNotMatched", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;PribedexCloudManagement API Connection Error&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusApiConnectionError {
            get {
                return ResourceManager.GetString("CommandStatusApiConnectionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;ApplicationId length is over limit.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusApplicationIdLimitError {
            get {
                return ResourceManager.GetString("CommandStatusApplicationIdLimitError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Application not found&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusApplicationNotFound {
            get {
                return ResourceManager.GetString("CommandStatusApplicationNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Attached license not found with requested application.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusAttachedLicenseNotFound {
            get {
                return ResourceManager.GetString("CommandStatusAttachedLicenseNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Authentication File not found&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusAuthenticationFileNotFound {
            get {
                return ResourceManager.GetString("CommandStatusAuthenticationFileNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Borrowed License&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusBorrowedLicense {
            get {
                return ResourceManager.GetString("CommandStatusBorrowedLicense", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Maximum loan period is 1 month.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusBorrowTermDateLimitError {
            get {
                return ResourceManager.GetString("CommandStatusBorrowTermDateLimitError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Incompatible Libraries&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusPribedexCompatibilityError {
            get {
                return ResourceManager.GetString("CommandStatusPribedexCompatibilityError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Connection Error&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusPribedexConnectionError {
            get {
                return ResourceManager.GetString("CommandStatusPribedexConnectionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Libraries failed to load&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusPribedexError {
            get {
                return ResourceManager.GetString("CommandStatusPribedexError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Libraries not found&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusPribedexNotFound {
            get {
                return ResourceManager.GetString("CommandStatusPribedexNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Signature length is over limit.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusPribedexSignatureError {
            get {
                return ResourceManager.GetString("CommandStatusPribedexSignatureError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Console is not running.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusPribedexConsoleNotFound {
            get {
                return ResourceManager.GetString("CommandStatusPribedexConsoleNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Canceled&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusCancel {
            get {
                return ResourceManager.GetString("CommandStatusCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Concurrent license is being used by other users.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusConcurrentUsed {
            get {
                return ResourceManager.GetString("CommandStatusConcurrentUsed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;DeveloperKey length is over limit.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusDeveloperKeyLimitError {
            get {
                return ResourceManager.GetString("CommandStatusDeveloperKeyLimitError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;EmailAddress format error.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusEmailAddressFormatError {
            get {
                return ResourceManager.GetString("CommandStatusEmailAddressFormatError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;EmailAddress length is over limit.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusEmailAddressLimitError {
            get {
                return ResourceManager.GetString("CommandStatusEmailAddressLimitError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Failed&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusFailed {
            get {
                return ResourceManager.GetString("CommandStatusFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;This application is temporarily unavailable. Please try again later.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusFileAuth {
            get {
                return ResourceManager.GetString("CommandStatusFileAuth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;License Terminated&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusInvalidate {
            get {
                return ResourceManager.GetString("CommandStatusInvalidate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Invalid Input&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusInvalidInput {
            get {
                return ResourceManager.GetString("CommandStatusInvalidInput", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;License Error&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusLicenseError {
            get {
                return ResourceManager.GetString("CommandStatusLicenseError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;License expired&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusLicenseExpired {
            get {
                return ResourceManager.GetString("CommandStatusLicenseExpired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;License is not available.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusLicenseNotAvailable {
            get {
                return ResourceManager.GetString("CommandStatusLicenseNotAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;License not found&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusLicenseNotFound {
            get {
                return ResourceManager.GetString("CommandStatusLicenseNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Network Error&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusNetworkError {
            get {
                return ResourceManager.GetString("CommandStatusNetworkError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;There is no network connection.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusNoNetworkConnection {
            get {
                return ResourceManager.GetString("CommandStatusNoNetworkConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;HashedPassword length is over limit.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusPasswordLimitError {
            get {
                return ResourceManager.GetString("CommandStatusPasswordLimitError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;ProcessName length is over limit.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusProcessNameLimitError {
            get {
                return ResourceManager.GetString("CommandStatusProcessNameLimitError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Proxy authentication required.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusProxyAuthenticationRequired {
            get {
                return ResourceManager.GetString("CommandStatusProxyAuthenticationRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;ServerUrl format error.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusServerUrlFormatError {
            get {
                return ResourceManager.GetString("CommandStatusServerUrlFormatError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;ServerUrl length is over limit.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusServerUrlLimitError {
            get {
                return ResourceManager.GetString("CommandStatusServerUrlLimitError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Success&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusSucceed {
            get {
                return ResourceManager.GetString("CommandStatusSucceed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Terminated&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusTerminated {
            get {
                return ResourceManager.GetString("CommandStatusTerminated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Timed out&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusTimeout {
            get {
                return ResourceManager.GetString("CommandStatusTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Trial license has already been used by this computer.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusTrialAlreadyUsed {
            get {
                return ResourceManager.GetString("CommandStatusTrialAlreadyUsed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Unauthorized&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusUnauthorized {
            get {
                return ResourceManager.GetString("CommandStatusUnauthorized", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;This file is already activated and used.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string CommandStatusUsedActivationFile {
            get {
                return ResourceManager.GetString("CommandStatusUsedActivationFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;PribedexCloud&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string MessageBoxTitle {
            get {
                return ResourceManager.GetString("MessageBoxTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Selected date is more than 1 month.
        ///Is this okay?&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string MessageConfirmLongTermLoan {
            get {
                return ResourceManager.GetString("MessageConfirmLongTermLoan", resourceCulture);
            }
        }
        
        /// <summary>
        ///   &quot;Please select date.&quot; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string MessagePleaseSelectDate {
            get {
                return ResourceManager.GetString("MessagePleaseSelectDate", resourceCulture);
            }
        }
    }
}
