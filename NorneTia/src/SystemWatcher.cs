/*
 * Persists one timestamp, SystemTime, in an encrypted XML file named NorneTia in the Console
 * folder. Create writes the file once with the current local time and leaves an existing file
 * alone. Open reads, decrypts and parses the file back into SystemTime. Overwrite rewrites the
 * file from the instance's SystemTime, but only if the file exists. FileUtil encrypts and decrypts
 * the XML that CreateXmlDom builds and ParseXmlString reads. Open, Create and Overwrite log errors
 * and return false.
 */
using CommonUtil;
using System.Runtime.Versioning;
using System.Xml;
using System.Xml.Linq;

namespace NorneTia;

[SupportedOSPlatform("windows")]
public class SystemWatcher
{
    private const string TagRoot = "SystemInformation";

    private const string TagSystemTime = "SystemDateTime";

    public DateTime SystemTime { get; set; } = DateTime.MinValue;

    public string Filename
    {
        get => Path.Combine(PribedexDirectory.Console, "NorneTia");
    }

    public bool Open()
    {
        bool ret = false;

        try
        {
            // Ensures the data folders exist; a missing file still throws on open, which is logged
            // and gives false.
            Util.CreateAppDirectory();

            string text;
            using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    text = sr.ReadToEnd();
                }
            }

            ret = OpenSystemWatcherStr(Filename, text);
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }

        return ret;
    }

    public bool OpenSystemWatcherStr(string systemWatcherFile, string systemWatcherStr)
    {
        // Decrypts, then parses; text that is empty or not the expected XML makes ParseXmlString
        // return null.
        var tmp =  ParseXmlString(FileUtil.Decryption(systemWatcherStr));
        if (tmp == null)
        {
            // Thrown rather than returning false; Open catches it, logs it and returns false.
            throw new Exception("SystemWatcher Xml Error");
        }

        this.SystemTime = tmp.SystemTime;

        return true;
    }

    public bool Exists()
    {
        return FileUtil.ExistsFile(Filename);
    }

    public bool Create()
    {
        bool ret = false;

        try
        {
            // An existing file counts as success, so repeated calls never reset the stored time.
            if (FileUtil.ExistsFile(Filename))
            {
                return true;
            }

            Util.CreateAppDirectory();

            // Stores local time, not UTC, before encoding.
            SystemTime = DateTimeUtil.LocalNow();

            var str = SystemWatcherStr();
            using (StreamWriter streamwriter = new StreamWriter(Filename))
            {
                streamwriter.Write(str);
            }

            SystemLog.WriteInfo("Create a new system file.");
            ret = true;
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }

        return ret;
    }

    public string SystemWatcherStr()
    {
        return FileUtil.Encryption(CreateXmlString());
    }

    public bool Overwrite()
    {
        bool ret = false;

        try
        {
            if (StringExtensions.IsEmpty(Filename))
            {
                return true;
            }

            // A missing file is not recreated: this returns true without writing, so Create must
            // run first for Overwrite to persist anything.
            if (!FileUtil.ExistsFile(Filename))
            {
                return true;
            }

            Util.CreateAppDirectory();

            var str = CreateXmlString();
            str = FileUtil.Encryption(str);
            using (StreamWriter sw = new StreamWriter(Filename))
            {
                sw.Write(str);
            }

            ret = true;
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }

        return ret;
    }

    public static SystemWatcher? ParseXmlString(string xmlString)
    {
        if (StringExtensions.IsEmpty(xmlString))
        {
            return null;
        }

        SystemWatcher? ret = null;
        try
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);

            // The document's top element must be SystemInformation; otherwise the result is null.
            XmlNode? root = xmlDoc.SelectSingleNode(TagRoot);
            if (root != null)
            {
                ret = ParseXmlDom(root);
            }
            else
            {
                ret = null;
            }
        }
        catch (Exception ex)
        {
            ret = null;
            SystemLog.WriteError(ex);
        }

        return ret;
    }

    public static SystemWatcher ParseXmlDom(XmlNode node)
    {
        var record = new SystemWatcher();
        // A missing SystemDateTime element passes an empty string to ParseUtil.StrToDateTime.
        record.SystemTime = ParseUtil.StrToDateTime(node.SelectSingleNode(TagSystemTime)?.InnerText ?? string.Empty);
        return record;
    }

    public string CreateXmlString()
    {
        string str = string.Empty;

        try
        {
            // On failure the error is logged and an empty string is returned.
            str = CreateXmlDom().ToString();
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }

        return str;
    }

    public XElement CreateXmlDom()
    {
        //ルート要素作成
        var rootElement = new XElement(SystemWatcher.TagRoot,
            new XElement(SystemWatcher.TagSystemTime, this.SystemTime));
        // LINQ to XML writes the DateTime in XmlConvert's round-trip ISO 8601 form, including the
        // offset for a local value.
        return rootElement;
    }
}
