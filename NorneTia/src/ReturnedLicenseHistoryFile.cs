/*
 * Keeps a history of returned licenses. Each record is its own XML file in the History folder, and
 * an index file lists those file names in the order they were written. Both CreateFile overloads
 * apply the same filter and hand off to CreateFileInner. CreateFileInner writes the record and
 * then appends its name to the index. ReadFiles walks the index and loads each listed record that
 * still exists, newest first. Errors in either direction are logged and swallowed.
 */
using System.Runtime.Versioning;
using NorneTia.Model.Entity;
using NorneTia.Model.File;
using CommonUtil;

namespace NorneTia;

[SupportedOSPlatform("windows")]
public static class ReturnedLicenseHistoryFile
{
    /// <summary>
    /// The index file holds one record file name per line, appended in creation order.
    /// </summary>
    private static string _listPath = Path.Combine(PribedexDirectory.History, "ReturnedLicenseHistory.txt");

    public static void CreateFile(Session session, PribedexLicense license)
    {
        // Only auth sessions are recorded, matched case-insensitively, so "AUTH" passes and
        // "trial" returns without writing.
        if (!session.Type.CompareNoCase(SessionType.Auth))
        {
            return;
        }

        if(license.LicenseToken.IsEmpty())
        {
            return;
        }

        // Only borrow and standalone tokens are written; network, trial and none are skipped.
        if (license.LicenseTokenType.CompareNoCase(TokenType.Borrow) || license.LicenseTokenType.CompareNoCase(TokenType.Standalone))
        {
            CreateFileInner(license.LicenseToken, license.LicenseName);
        }
    }

    public static void CreateFile(string sessionType, string licenseTokenType, string licenseToken, string licenseName)
    {
        if (!sessionType.CompareNoCase(SessionType.Auth))
        {
            return;
        }

        if (licenseToken.IsEmpty())
        {
            return;
        }

        if (licenseTokenType.CompareNoCase(TokenType.Borrow) || licenseTokenType.CompareNoCase(TokenType.Standalone))
        {
            CreateFileInner(licenseToken, licenseName);
        }
    }


    private static void CreateFileInner(string licenseToken, string licenseName)
    {
        try
        {
            // FileId is a new GUID in N format, 32 hex digits without hyphens, so each record gets
            // its own file name.
            var history = new ReturnedLicenseHistory
            {
                FileId = Guid.NewGuid().ToString("N"),
                LicenseToken = licenseToken,
                LicenseName = licenseName
            };
            FileUtil.CreateDirectory(PribedexDirectory.History);
            var path = history.FileId + ".txt";
            // The record is written before its index line: if this write throws, nothing is
            // listed; if the later append fails, the record stays on disk, but ReadFiles never
            // finds it because it only loads listed names.
            using (StreamWriter sw = new StreamWriter(Path.Combine(PribedexDirectory.History, path), false, System.Text.Encoding.UTF8))
            {
                sw.Write(ParseUtil.ObjectToXml(history, "ReturnedLicenseHistory"));
            }

            using (StreamWriter sw = new StreamWriter(_listPath, true, System.Text.Encoding.UTF8))
            {
                sw.WriteLine(path);
            }
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }
    }

    public static List<ReturnedLicenseHistory> ReadFiles()
    {
        var histories = new List<ReturnedLicenseHistory>();

        try
        {
            if (!File.Exists(_listPath))
            {
                return histories;
            }

            using (var sr = new StreamReader(_listPath, System.Text.Encoding.UTF8))
            {
                // Reads index lines until end of stream; a blank line combines to the History
                // folder itself, which File.Exists rejects, so it is skipped.
                while (sr.Peek() >= 0)
                {
                    var id = sr.ReadLine();
                    if (id != null)
                    {
                        var path = Path.Combine(PribedexDirectory.History, id);
                        if (File.Exists(path))
                        {
                            using (var sw = new StreamReader(path, System.Text.Encoding.UTF8))
                            {
                                var history = ParseUtil.XmlToObject<ReturnedLicenseHistory>(sw.ReadToEnd());
                                if (history != null)
                                {
                                    // Inserting at the front reverses index order: an index of
                                    // a.txt then b.txt yields [b, a].
                                    histories.Insert(0, history);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // A failure partway through returns the records collected so far.
            SystemLog.WriteError(e);
        }

        return histories;

    }
}
