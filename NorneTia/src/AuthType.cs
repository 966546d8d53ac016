namespace NorneTia;

/// <summary>
/// 認証方式
/// </summary>
public enum AuthType
{
	/// <summary>
	/// Numbering starts at 1, so zero is not a defined AuthType.
	/// </summary>
	AuthN = 1,

	AuthNAndAuthZ = 2,
}

/// <summary>
/// ファイル認証方式
/// </summary>
public enum FileAuthType
{
	/// <summary>
	/// Zero is the explicit disabled value here, unlike AuthType.
	/// </summary>
	Disabled        = 0,

	InputAccByAdmin = 1,
}
