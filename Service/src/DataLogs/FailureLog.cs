/*
 * Keeps a CSV-backed table of failure records holding a status, server URL, user id, application
 * id and creation time. The constructor loads an existing file into a DataTable or builds the
 * columns for a new one. Each WriteFailureLog call appends a row, trims the table to _limit rows
 * and rewrites the whole file through Save. GetHashedToken returns a hex SHA-256 digest of a
 * string.
 */
using CommonUtil;
using NorneTia;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Versioning;

namespace Service.DataLogs;

[SupportedOSPlatform("windows")]
public class FailureLog
{
    private string _fileName;

    private DataTable _table;

    /// <summary>
    /// Maximum number of rows kept; the same value is also passed to DataTableUtil.Read when the
    /// file is loaded.
    /// </summary>
    private int _limit = 1000;

    public FailureLog()
    {
        _fileName = Path.Combine(PribedexDirectory.System, "FailureLog.csv");

        // A file that could be read supplies its own columns; columns are added below when none
        // came from it.
        _table = File.Exists(_fileName) ? DataTableUtil.Read(_fileName, true, _limit, ",") ?? new DataTable("FailureLog") : new DataTable("FailureLog");

        // A loaded table may already exceed _limit, so it is trimmed here before use.
        if (_table.Columns.Count > 0)
        {
            CheckLimit();
            return;
        }

        FileUtil.CreateDirectory(PribedexDirectory.System);

        // Column order must match the positional values passed to Rows.Add in WriteFailureLog.
        _table.Columns.Add("status", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("server_url", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("user_id", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("application_id", Type.GetType("System.String") ?? throw new InvalidOperationException());
        _table.Columns.Add("created_at", Type.GetType("System.DateTime") ?? throw new InvalidOperationException());
    }

    // FailureLogファイルに書き込む
    public void WriteFailureLog(string status, string serverUrl, string userId, string applicationId)
    {
        var now = DateTimeUtil.UtcNow();

        _table.Rows.Add(status, serverUrl, userId, applicationId, now);

        // Trimming before Save keeps the written file itself within _limit rows.
        CheckLimit();

        Save();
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
                // Each byte becomes two uppercase hex digits, so the 32-byte digest yields 64
                // characters; for example, byte 0x0A gives "0A".
                builder.AppendFormat("{0:X2}", hashBytes[i]);
            }
            return builder.ToString();
        }
    }

    private void CheckLimit()
    {
        while (_table.Rows.Count > _limit)
        {
            // Deleting row 0 on each pass targets the earliest appended rows first, while the
            // count exceeds _limit.
            _table.Rows[0].Delete();
        }
    }
}
