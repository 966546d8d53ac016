/*
 * Holds the fixed English log texts that ServiceMain writes through SystemLog at start, on the
 * preshutdown command and at shutdown; each property returns the same literal on every call.
 */
using System.Runtime.Versioning;

namespace Service
{
    #region システムメッセージ Message

    public static class Message
    {
        public static string ServiceStart
        {
            get
            {
                return "Started Pribedex.";
            }
        }

        public static string ServicePreShutdown
        {
            get
            {
                return "Started to finish Pribedex.";
            }
        }

        public static string ServiceShutdown
        {
            get
            {
                return "Finished Pribedex.";
            }
        }
    }

    #endregion
}
