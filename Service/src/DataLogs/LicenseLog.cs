/*
 * Maintains a CSV-backed table with one row per license token, keyed by a SHA-256 hex digest of
 * the token. The digest is stored in the code column rather than the token itself. The constructor
 * loads the file or defines the columns for a new table. WriteLicenseLog looks up the row through
 * GetRowByLicenseToken and either appends a new row or updates the found row in place, then
 * rewrites the whole file with Save. GetLicenseTokenStatus reads the status through the same
 * lookup, and rows beyond _limit are trimmed from the front when the table is loaded or grows.
 */
using CommonUtil;
using NorneTia;
using System.Data;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Service.DataLogs;

[SupportedOSPlatform("windows")]
public class LicenseLog
{
    private string _fileName;

    private DataTable _table;

    private int _limit = 1000;

    public LicenseLog()
    {
        _fileName = Path.Combine(PribedexDirectory.System, "LicenseLog.csv");

        // A file that could be read supplies its own columns; columns are added below when none
        // came from it.
        _table = File.Exists(_fileName) ? DataTableUtil.Read(_fileName, true, _limit, ",") ?? new DataTable("LicenseLog") : new DataTable("LicenseLog");

        // A loaded table may already exceed _limit, so it is trimmed before use; the directory is
        // only created for a brand new table, ahead of the first Save.
        if (_table.Columns.Count > 0)
        {
            CheckLimit();
            return;
        }

        FileUtil.CreateDirectory(PribedexDirectory.System);

        // Column order must match the positional values in WriteLicenseLog's Rows.Add calls: code
        // first, then the license fields, then start_at, end_at, created_at and updated_at.
        _table.Columns.Add("code", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("status", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("server_url", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("user_id", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("license_id", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("license_name", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("license_token_type", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("license_token_status", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("start_at", Type.GetType("System.DateTime") ?? throw new InvalidOperationException());
        _table.Columns.Add("end_at", Type.GetType("System.DateTime") ?? throw new InvalidOperationException());
        _table.Columns.Add("created_at", Type.GetType("System.DateTime") ?? throw new InvalidOperationException());
        _table.Columns.Add("updated_at", Type.GetType("System.DateTime") ?? throw new InvalidOperationException());
    }

    // LicenseLogファイルに書き込む
    // 新規作成
    public void WriteLicenseLog(string licenseToken, string status, string serverUrl, string userId, string licenseId, string licenseName, string licenseTokenType, string licenseTokenStatus, DateTime startAt, DateTime? endAt = null)
    {
        var row = GetRowByLicenseToken(licenseToken);

        // No row exists for this token yet, so one is appended whose created_at and updated_at
        // both carry the same time.
        if (row == null)
        {
            var code = GetHashedToken(licenseToken);
            var now = DateTimeUtil.UtcNow();

            if (endAt != null)
            {
                _table.Rows.Add(code, status, serverUrl, userId, licenseId, licenseName, licenseTokenType, licenseTokenStatus, startAt, endAt, now, now);
            }
            else
            {
                // Without an end date, the end_at cell holds DBNull.
                _table.Rows.Add(code, status, serverUrl, userId, licenseId, licenseName, licenseTokenType, licenseTokenStatus, startAt, DBNull.Value, now, now);
            }

            // Only the insert branch trims, because an update does not add rows.
            CheckLimit();
        }
        else
        {
            var now = DateTimeUtil.UtcNow();

            // For an existing row, code and created_at stay as they were, while every other field
            // except end_at is overwritten.
            row["status"] = status;
            row["server_url"] = serverUrl;
            row["user_id"] = userId;
            row["license_id"] = licenseId;
            row["license_name"] = licenseName;
            row["license_token_type"] = licenseTokenType;
            row["license_token_status"] = licenseTokenStatus;
            row["start_at"] = startAt;
            
            // A null endAt leaves the stored end_at unchanged instead of clearing it.
            if (endAt != null)
            {
                row["end_at"] = endAt;
            }

            row["updated_at"] = now;
        }

        Save();
    }

    // ライセンストークンからデータ行を取得
    public DataRow? GetRowByLicenseToken(string licenseToken)
    {
        try
        {
            var code = GetHashedToken(licenseToken);

            // The digest has only hex digits, so no quoting is needed inside the filter literal;
            // if several rows share the code, sorting by created_at descending makes
            // FirstOrDefault return the newest.
            var rows = _table.Select($"code = '{code}'", "created_at DESC");

            return rows.FirstOrDefault();
        }
        catch
        {
        }

        // Any exception from hashing or Select is swallowed and reported as no row.
        return null;
    }

    // ライセンストークンから最新のライセンストークン状態を取得
    public string GetLicenseTokenStatus(string licenseToken)
    {
        try
        {
            var row = GetRowByLicenseToken(licenseToken);
            if (row == null)
            {
                return LicenseTokenStatusValue.None;
            }

            // A DBNull status cell converts to an empty string, not to None; the fallback applies
            // only when ToString returns null.
            return row["license_token_status"].ToString() ?? LicenseTokenStatusValue.None;
        }
        catch
        {
        }

        // Reached only when the lookup or the conversion threw.
        return LicenseTokenStatusValue.None;
    }

    // 保存
    public void Save()
    {
        DataTableUtil.Write(_table, _fileName, true, ",");
    }

    // ライセンストークンをハッシュ化
    public string GetHashedToken(string token)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(token);
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] hashBytes = sha256.ComputeHash(bytes);
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                builder.AppendFormat("{0:X2}", hashBytes[i]);
            }
            return builder.ToString();
        }
    }

    private void CheckLimit()
    {
        while (_table.Rows.Count > _limit)
        {
            _table.Rows[0].Delete();
        }
    }
}
