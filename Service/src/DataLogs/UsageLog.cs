/*
 * Keeps a CSV-backed table of application usage, one row per license token, stored under the
 * SHA-256 hash of the token rather than the token itself. The constructor loads or creates the
 * table, adds the columns for a new file and trims it to the row limit. WriteUsageLog may first
 * post the usage to the server, then inserts or updates the local row and rewrites the whole file
 * through Save. Rows are found again by hashing the token and filtering on the code column.
 */
using System.Data;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

using CommonUtil;

using NorneTia;

namespace Service.DataLogs;

[SupportedOSPlatform("windows")]
public class UsageLog
{
    private string _fileName;

    private DataTable _table;

    /// <summary>
    /// Row cap for the table; it is also passed to the read so a long file is cut on load.
    /// </summary>
    private int _limit = 1000;

    public UsageLog()
    {
        _fileName
            = Path.Combine(PribedexDirectory.System, "UsageLog.csv");

        // The read also takes the limit. If it returns null, the table starts empty under the name
        // UsageLog, and a table with no columns (an empty file) gets them below.
        _table
            = File.Exists(_fileName)
                ? (DataTableUtil.Read(_fileName, true, _limit) ?? new("UsageLog"))
                : new("UsageLog");

        if (_table.Columns.Count > 0)
        {
            //更新
            CheckLimit();
        }
        else
        {
            //新規
            FileUtil.CreateDirectory(PribedexDirectory.System);

            // WriteUsageLog adds rows by position, so these columns must stay in this order, with
            // the hashed token first in code.
            _table.Columns.Add("code", Type.GetType("System.String") ?? throw new InvalidOperationException());
            _table.Columns.Add("server_url", Type.GetType("System.String") ?? throw new InvalidOperationException());
            _table.Columns.Add("user_id", Type.GetType("System.String") ?? throw new InvalidOperationException());
            _table.Columns.Add("application_id", Type.GetType("System.String") ?? throw new InvalidOperationException());
            _table.Columns.Add("application_name", Type.GetType("System.String") ?? throw new InvalidOperationException());
            _table.Columns.Add("grade", Type.GetType("System.String") ?? throw new InvalidOperationException());
            _table.Columns.Add("start_at", Type.GetType("System.DateTime") ?? throw new InvalidOperationException());
            _table.Columns.Add("end_at", Type.GetType("System.DateTime") ?? throw new InvalidOperationException());
            _table.Columns.Add("created_at", Type.GetType("System.DateTime") ?? throw new InvalidOperationException());
            _table.Columns.Add("updated_at", Type.GetType("System.DateTime") ?? throw new InvalidOperationException());
        }
    }

    public void WriteUsageLog(string accessToken, string licenseToken, string licenseTokenType, string serverUrl, string userId
                            , string applicationId, string applicationName, string grade, DateTime startAt, DateTime? endAt = null)
    {
        // Only licenses whose type is neither None nor Trial are reported to the server; the local
        // row below is written for every type.
        if (!licenseTokenType.CompareNoCase(TokenType.None) && !licenseTokenType.CompareNoCase(TokenType.Trial))
        {
            // Converted to text here so a missing end is sent as null.
            var end = endAt != null ? ParseUtil.DateTimeToStr((DateTime)endAt) : null;

            // Without a server URL or a connection the upload is skipped without error, and the
            // local log is still written.
            if (!serverUrl.IsEmpty() && NetworkUtil.IsInternetAvailable())
            {
                AgentClient
                    .PostRuntimeMonitoringUsageLog(accessToken
                                                 , licenseToken
                                                 , userId
                                                 , applicationId
                                                 , ParseUtil.DateTimeToStr(startAt)
                                                 , end
                                                 , serverUrl);
            }
        }

        var row = GetRowByLicenseToken(licenseToken);

        if (row == null)
        {
            // New rows store only the hash, never the raw license token.
            var hashedToken = GetHashedToken(licenseToken);

            var now = DateTimeUtil.UtcNow();

            if (endAt != null)
            {
                _table.Rows.Add(hashedToken, serverUrl, userId, applicationId, applicationName, grade, startAt, endAt, now, now);
            }
            else
            {
                // A DateTime column cannot take a C# null, so an open-ended use is stored as
                // DBNull.
                _table.Rows.Add(hashedToken, serverUrl, userId, applicationId, applicationName, grade, startAt, DBNull.Value, now, now);
            }

            // Trimming is needed only here, since the update branch adds no rows.
            CheckLimit();
        }
        else
        {
            var now = DateTimeUtil.UtcNow();

            // The existing row keeps its code and created_at; the other columns are overwritten
            // from the arguments.
            row["server_url"] = serverUrl;
            row["user_id"] = userId;
            row["application_id"] = applicationId;
            row["application_name"] = applicationName;
            row["grade"] = grade;
            row["start_at"] = startAt;

            // A null end leaves the stored end_at as it was, so a later call without an end does
            // not erase one recorded earlier.
            if (endAt != null)
            {
                row["end_at"] = endAt;
            }

            row["updated_at"] = now;
        }

        // Both branches end by rewriting the whole file.
        Save();
    }

    public DataRow? GetRowByLicenseToken(string licenseToken)
    {
        try
        {
            var hashedToken = GetHashedToken(licenseToken);

            // The hash is hex digits only, so it cannot hold a quote that would break the filter
            // text. Sorting by created_at descending makes FirstOrDefault pick the newest row if
            // several share a code.
            var rows = _table.Select($"code = '{hashedToken}'", "created_at DESC");

            return rows.FirstOrDefault();
        }
        catch
        {
            //何もしない
        }

        // A failed filter is treated as no match, which leads WriteUsageLog to add a new row.
        return null;
    }

    public void Save()
    {
        DataTableUtil.Write(_table, _fileName, true, ",");
    }

    public string GetHashedToken(string token)
    {
        var tokenBytes = Encoding.UTF8.GetBytes(token);

        using (var sha256 = SHA256.Create())
        {
            var hashBytes = sha256.ComputeHash(tokenBytes);

            var hashedToken = new StringBuilder();

            for (var i = 0; i < hashBytes.Length; i++)
            {
                // SHA-256 gives 32 bytes, each written as two uppercase hex digits, so byte 0x0A
                // becomes 0A and every code is 64 characters long.
                hashedToken.AppendFormat("{0:X2}", hashBytes[i]);
            }

            return hashedToken.ToString();
        }
    }

    private void CheckLimit()
    {
        // Deletes row 0 again and again while the count is above the limit, so the rows earliest
        // in table order go first.
        while (_table.Rows.Count > _limit)
        {
            _table.Rows[0].Delete();
        }
    }
}
