/*
 * Identifies each command, with related commands grouped by hundreds: 100s for scanning and input,
 * 200 ping, 300s for authentication and authorization, 400s for checks, 500s for borrowing, 600s
 * for sessions and 700s for updates.
 */
namespace NorneTia.Model.Command;

public enum CommandType
{
	ScanRuntime	= 100,

	ValidateInput = 110,
	
	Ping = 200,

	/// <summary>
	/// In the 300s each operation takes a multiple of ten, and its helper sits one above it. For
	/// example, Authentication is 300 and GetAuthNFormSetting is 301.
	/// </summary>
	Authentication = 300,

	GetAuthNFormSetting = 301,

	Deauthentication = 310,

	GetAccessToken = 320,
	
	/// <summary>認可<summary>
	Authorization = 330,
	
	/// <summary>認可解除<summary>
	Deauthorization = 340,
	
	/// <summary>アプリケーション別の認可解除<summary>
	DeauthorizationApplication = 341,
	
	/// <summary>認可再実行<summary>
	Reauthorization = 350,

	AuthNAndAuthZ = 360,

	GetAuthNAndAuthZFormSetting = 361,

	ExportSeedFile = 370,

	ImportActivationFile = 371,

	/// <summary>返却権を書き出し<summary>
	ExportDeactivationFile = 372,
	
	/// <summary>
	/// The trial file pair follows the same pattern: validate at 380 and import at 381.
	/// </summary>
	ValidateTrialFile = 380,

	ImportTrialFile = 381,
	
	CheckLicenseToken = 400,
	
	CheckAuth = 410,

	BorrowLicense = 500,
	
	ReturnLicense = 501,

	GetSessions = 600,
	
	/// <summary>
	/// The session lookups occupy 610 to 615, one for each key combination, separate from the 600
	/// list.
	/// </summary>
	GetSessionByTemporaryKey = 610,
	
	GetSessionByTemporaryKeyAndApplicationId = 611,
	
	GetSessionByDeveloperKeyAndApplicationId = 612,
	
	GetSessionBySessionId = 613,
	
	GetSessionBySessionIdAndApplicationSetId = 614,
	
	GetSessionByServerUrl = 615,

	/// <summary>
	/// Create, refresh and delete sessions step by tens from 630, and DeleteSessionLicense skips to
	/// 670.
	/// </summary>
	CreateSession = 630,

	RefreshSession = 640,
	
	DeleteSession = 650,
	
	DeleteSessionLicense = 670,
	
	/// <summary>
	/// 最新バージョンを取得
	/// </summary>
	GetLatestVersion = 700,

	/// <summary>
	/// 更新を無視するためのアップデーター設定を取得
	/// </summary>
	GetUpdaterSetting = 710,

}
