/*
 * Holds one set of proxy settings and converts it to and from a single comma-separated line, which
 * is the text DraleTra stores through MyRegistry. FromString reads back exactly what ToString
 * writes, with the password kept as the last field.
 */
namespace DraleTra
{
    public class ProxyData
    {
        public bool IsEnabled { get; set; }

        public string Host { get; set; } = string.Empty;

        public int Port { get; set; } = -1;

        public string User { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public override string ToString()
        {
            // FromString reads these five fields back by position; the last, the password, takes
            // the rest of the text, commas included.
            return $"{IsEnabled},{Host},{Port},{User},{Password}";
        }

        public static ProxyData FromString(string data)
        {
            // A split limit of 5 means "True,proxy,8080,user,a,b" gives Password "a,b".
            var splitData = data.Split(',', 5);
            // Text with fewer than five fields, such as a line without a password field, is
            // rejected.
            if (splitData.Length != 5)
            {
                throw new ArgumentException("Invalid data format");
            }

            // bool.Parse and int.Parse throw FormatException on bad text, for example a
            // non-numeric port.
            return new ProxyData
            {
                IsEnabled = bool.Parse(splitData[0]),
                Host = splitData[1],
                Port = int.Parse(splitData[2]),
                User = splitData[3],
                Password = splitData[4]
            };
        }
    }
}
