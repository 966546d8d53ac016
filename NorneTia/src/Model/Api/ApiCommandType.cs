/*
 * Numbers each kind of API call. The values are set explicitly from 1 to 13 with no gaps, so
 * reordering the members does not change them. Most names match a Response class in this
 * namespace, such as Ping and ResponsePing.
 */
namespace NorneTia.Model.Api;

/// <summary>
/// API実行コマンド種別
/// <summary>
public enum ApiCommandType
{
	/// <summary>生存確認<summary>
	Ping                                    = 1,

	/// <summary>認可用API実行のためのアクセストークン取得<summary>
	PostRuntimeAccessToken                  = 2,
	
	/// <summary>アクセストークンの更新<summary>
	PostRuntimeAccessTokenRefresh           = 3,

	/// <summary>ユーザー取得<summary>
	GetRuntimeUser                          = 4,
	
	/// <summary>ライセンストークンをした<summary>
	PostRuntimeLicenseToken                 = 5,
	
	/// <summary>ライセンストークンを消去<summary>
	DeleteRuntimeLicenseToken               = 6,

	/// <summary>ライセンス借用<summary>
	PostRuntimeLicenseTokenBorrow           = 7,
	
	/// <summary>ライセンス借用返却<summary>
	DeleteRuntimeLicenseTokenBorrow			= 8,
	
	/// <summary>ライセンストークン存在確認<summary>
	GetRuntimeLicenseToken                  = 9,

	/// <summary>最新バージョンを取得<summary>
	GetLatestVersion                        = 10,
	
	/// <summary>利用状況を通知<summary>
	PostRuntimeMonitoringUsageLog			= 11,
	
	/// <summary>
	/// Like the commands above, these two have response types of their own that carry only a status
	/// code.
	/// </summary>
	IsInternetAvailable						= 12,
	IsAgentPipeAvailable					= 13,
}
