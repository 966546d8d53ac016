namespace NorneTia.Model.Command;

/// <summary>
/// Zero is success, and the positive values FileAuth and None are not errors. Failed and Cancel are
/// -1 and -2, while other failures are negative and grouped by thousands: -1000 input, -2000
/// Pribedex, -3000 network, -4000 account, -5000 license, -6000 termination. In the input group,
/// each field takes a multiple of ten and a format error is one below it, for example EmailAddress
/// with -1030 for length and -1031 for format. Timeout sits in the license group at -5010.
/// </summary>
public enum CommandStatus
{
	/// <summary>成功<summary>
	Succeed = 0,

	/// <summary>失敗<summary>
	Failed = -1,

	/// <summary>None<summary>
	None = 99,

	/// <summary>ファイル認証<summary>
	FileAuth = 1,

	/// <summary>キャンセル<summary>
	Cancel = -2,

	/// <summary>入力値無効<summary>
	InvalidInput = -1000,

	/// <summary>DeveloperKeyの文字数制限をオーバー<summary>
	DeveloperKeyLimitError = -1010,

	/// <summary>ApplicationIdの文字数制限をオーバー<summary>
	ApplicationIdLimitError = -1020,

	/// <summary>EmailAddressの文字数制限をオーバー<summary>
	EmailAddressLimitError = -1030,

	/// <summary>EmailAddressフォーマットエラー<summary>
	EmailAddressFormatError = -1031,

	/// <summary>Passwordの文字数制限をオーバー<summary>
	PasswordLimitError = -1040,

	/// <summary>LicenseTypeの文字数制限をオーバー<summary>
	LicenseTypeLimitError = -1050,

	/// <summary>AutoLogoutの文字数制限をオーバー<summary>
	AutoLogoutLimitError = -1060,

	/// <summary>ProcessNameの文字数制限をオーバー<summary>
	ProcessNameLimitError = -1070,

	/// <summary>SeedFileFlagの文字数制限をオーバー<summary>
	SeedFileFlagLimitError = -1080,

	/// <summary>BorrowTermDateの文字数制限をオーバー<summary>
	BorrowTermDateLimitError = -1090,

	/// <summary>ServerUrlの文字数制限をオーバー<summary>
	ServerUrlLimitError = -1100,

	/// <summary>ServerUrlフォーマットエラー<summary>
	ServerUrlFormatError = -1101,

	/// <summary>LicenseStatusの文字数制限をオーバー<summary>
	LicenseStatusLimitError = -1110,
	
	/// <summary>Briteライブラリエラー<summary>
	PribedexError = -2000,

	/// <summary>Briteライブラリが見つからない。<summary>
	PribedexNotFound = -2001,

	/// <summary>Briteライブラリ接続失敗<summary>
	PribedexConnectionError = -2002,

	/// <summary>Briteライブラリ互換性エラー<summary>
	PribedexCompatibilityError = -2003,

	/// <summary>シグネチャー異常<summary>
	PribedexSignatureError = -2004,

	/// <summary>コンソールが起動していない<summary>
	PribedexConsoleNotFound = -2005,

	/// <summary>ネットワークエラー<summary>
	NetworkError = -3000,

	/// <summary>ネットワークコネクションなし<summary>
	NoNetworkConnection = -3001,

	/// <summary>PribedexCloudManagement　API接続失敗<summary>
	ApiConnectionError = -3002,

	/// <summary>プロキシ認証エラー<summary>
	ProxyAuthenticationRequired = -3003,

	/// <summary>アカウントエラー<summary>
	AccountError = -4000,

	/// <summary>アカウントが見つからない<summary>
	AccountNotFound = -4001,

	/// <summary>アカウント不一致<summary>
	AccountNotMatched = -4010,

	/// <summary>認証用ファイルが見つからない<summary>
	AuthenticationFileNotFound = -4011,
	
	/// <summary>承認されていない<summary>
	NotAthorized = -4021,

	/// <summary>ライセンスエラー<summary>
	LicenseError = -5000,

	/// <summary>ライセンスがない<summary>
	LicenseNotFound = -5001,

	/// <summary>ライセンス期限切れ<summary>
	LicenseExpired = -5002,

	/// <summary>ライセンスが利用不可<summary>
	LicenseNotAvailable = -5003,

	/// <summary>アプリケーションが見つからない<summary>
	ApplicationNotFound = -5004,

	/// <summary>無効化されている<summary>
	Invalidate = -5005,

	/// <summary>アタッチされていないライセンス<summary>
	AttachedLicenseNotFound = -5006,

	/// <summary>試用ライセンスが使用済み<summary>
	TrialAlreadyUsed = -5007,

	/// <summary>同時起動上限到達<summary>
	ConcurrentUsed = -5008,

	/// <summary>ライセンスが貸し出し中<summary>
	BorrowedLicense = -5009,

	/// <summary>タイムアウト<summary>
	Timeout = -5010,

	/// <summary>開始と終了が実行された<summary>
	UsedActivationFile = -5011,

	/// <summary>終了<summary>
	Terminated = -6001,

	/// <summary>認可されていない<summary>
	Unauthorized = -6002,
}
