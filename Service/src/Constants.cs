/*
 * Constants for the service. The File and Method helpers return whatever the compiler passes to
 * the caller-info attributes at each call site, so they report the caller's source path, member
 * name and line, not their own.
 */
using System.Runtime.CompilerServices;

namespace Service
{
    /// <summary>
    /// 定数。File と Method は呼び出し元の情報 (ファイル、メソッド、行) をコンパイラから受け取る
    /// </summary>
    public static class Constants
    {
        public static class File
        {
            public static string Path([CallerFilePath] string path = "") => path;
        }

        public static class Method
        {
            public static string GetCurrentMethodName([CallerMemberName] string name = "") => name;

            public static int GetCurrentLine([CallerLineNumber] int line = 0) => line;
        }

        public static class SessionObject
        {
            public const int Zero = 0;
        }

        public static class Trial
        {
            public const int Zero = 0;
            public const int StartAtZero = 0;
            /// <summary>
            /// Together with StartAtZero, these give the first and last second of a day, 00:00:00
            /// to 23:59:59.
            /// </summary>
            public const int EndAt23Hours = 23;
            public const int EndAt59Min = 59;
            public const int EndAt59Sec = 59;
        }

        public static class Duration
        {
            public const int DaysInWeek = 7;
        }
    }
}
