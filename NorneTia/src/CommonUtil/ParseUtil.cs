/*
 * Conversions shared across the program: numbers, dates in the web API's UTC format, versions,
 * form encoding, JSON through Newtonsoft.Json and XML through cached XmlSerializer instances. Most
 * parsers return a fallback (0, MinValue, 0.0.0 or default) instead of throwing. JSON and XML
 * reads log the exception before returning default, while ObjectToXml lets exceptions through.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace CommonUtil
{
    /// <summary>
    /// 変換共通関数
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ParseUtil
    {
        /// <summary>
        /// Web API の日時書式 (UTC)
        /// </summary>
        private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>
        /// Holds one serializer per type and root name. An XmlSerializer built with a root
        /// attribute is not cached by the framework, so creating one per call would keep generating
        /// new serializer assemblies.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, string), XmlSerializer> _serializers = new();

        /// <summary>
        /// 文字列を数値に変換する。変換できない場合は 0
        /// </summary>
        public static int StrToInt(string str)
        {
            return int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        /// <summary>
        /// 日時を UTC の Web API 書式に変換する
        /// </summary>
        public static string DateTimeToStr(DateTime dateTime)
        {
            // ToUniversalTime treats a value of Unspecified kind as local before formatting. The
            // 'T' and 'Z' in the pattern are copied as literal characters.
            return dateTime.ToUniversalTime().ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 文字列を日時に変換する。空または変換できない場合は DateTime.MinValue
        /// </summary>
        public static DateTime StrToDateTime(string str)
        {
            // RoundtripKind keeps a trailing Z as a UTC value instead of converting it to local
            // time.
            return DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value) ? value : DateTime.MinValue;
        }

        /// <summary>
        /// 文字列をバージョン (3桁以上) に変換する。変換できない場合は 0.0.0
        /// </summary>
        public static Version StrToVersion(string? str)
        {
            if (Version.TryParse(str, out Version? version))
            {
                return version.Build < 0 ? new Version(version.Major, version.Minor, 0) : version;
            }
            // A bare number such as "5" is rejected by Version.TryParse and becomes 5.0.0.
            // Negative numbers, null and other text give 0.0.0.
            return int.TryParse(str, out int major) && major >= 0 ? new Version(major, 0, 0) : new Version(0, 0, 0);
        }

        /// <summary>
        /// パーセントエンコーディング (フォーム値)
        /// </summary>
        public static string ToPercentEncoding(string str)
        {
            // A null input becomes an empty string instead of causing an exception.
            return Uri.EscapeDataString(str ?? string.Empty);
        }

        /// <summary>
        /// オブジェクトを JSON に変換する
        /// </summary>
        public static string ObjectToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// JSON をオブジェクトに変換する。変換できない場合は default
        /// </summary>
        public static T? JsonToObject<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
                return default;
            }
        }

        /// <summary>
        /// オブジェクトを XML に変換する (ルート要素名を指定)
        /// </summary>
        public static string ObjectToXml<T>(T obj, string rootName)
        {
            using var sw = new StringWriter(CultureInfo.InvariantCulture);
            Serializer<T>(rootName).Serialize(sw, obj);
            return sw.ToString();
        }

        /// <summary>
        /// XML をオブジェクトに変換する (ルート要素名は XML から読む)。変換できない場合は default
        /// </summary>
        public static T? XmlToObject<T>(string xml)
        {
            try
            {
                using var reader = XmlReader.Create(new StringReader(xml));
                reader.MoveToContent();
                // The root element's name is read from the document, so any root name can be
                // deserialized, each with its own cached serializer.
                return (T?)Serializer<T>(reader.LocalName).Deserialize(reader);
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
                return default;
            }
        }

        private static XmlSerializer Serializer<T>(string rootName)
        {
            return _serializers.GetOrAdd((typeof(T), rootName), key => new XmlSerializer(key.Item1, new XmlRootAttribute(key.Item2)));
        }
    }
}
