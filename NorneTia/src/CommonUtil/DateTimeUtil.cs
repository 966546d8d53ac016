using System;

namespace CommonUtil
{
    /// <summary>
    /// Each comparison converts both values to DateTimeOffset, so they are compared as UTC
    /// instants. A Local and a Utc DateTime for the same moment compare equal, whereas DateTime's
    /// own operators compare ticks and ignore Kind. Unspecified is treated as local time. A local
    /// value near MinValue or MaxValue throws when shifted to UTC.
    /// </summary>
    public static class DateTimeUtil
    {
        /// <summary>
        /// 協定世界時を取得する
        /// </summary>
        /// <returns>協定世界時</returns>
        public static DateTime UtcNow()
        {
            return DateTime.Now.ToUniversalTime();
        }

        /// <summary>
        /// ローカル時刻を取得する
        /// </summary>
        /// <returns></returns>
        public static DateTime LocalNow()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// 日付の一致判定
        /// </summary>
        /// <param name="src1"></param>
        /// <param name="src2"></param>
        /// <returns></returns>
        public static bool Equals(this DateTime src1, DateTime src2)
        {
            // Written as a.Equals(b), DateTime's instance Equals is chosen over this extension.
            // Call DateTimeUtil.Equals(a, b) to reach it.
            DateTimeOffset dto1 = new(src1);
            DateTimeOffset dto2 = new(src2);
            return dto1 == dto2;
        }

        /// <summary>
        /// 日付の不一致判定
        /// </summary>
        /// <param name="src1"></param>
        /// <param name="src2"></param>
        /// <returns></returns>
        public static bool NotEquals(this DateTime src1, DateTime src2)
        {
            DateTimeOffset dto1 = new(src1);
            DateTimeOffset dto2 = new(src2);
            return dto1 != dto2;
        }

        /// <summary>
        /// 日付の大なり判定
        /// </summary>
        /// <param name="src1"></param>
        /// <param name="src2"></param>
        /// <returns></returns>
        public static bool GreaterThan(this DateTime src1, DateTime src2)
        {
            DateTimeOffset dto1 = new(src1);
            DateTimeOffset dto2 = new(src2);
            return dto1 > dto2;
        }

        /// <summary>
        /// 日付の以上判定
        /// </summary>
        /// <param name="src1"></param>
        /// <param name="src2"></param>
        /// <returns></returns>
        public static bool GreaterEqual(this DateTime src1, DateTime src2)
        {
            DateTimeOffset dto1 = new(src1);
            DateTimeOffset dto2 = new(src2);
            return dto1 >= dto2;
        }

        /// <summary>
        /// 日付の小なり判定
        /// </summary>
        /// <param name="src1"></param>
        /// <param name="src2"></param>
        /// <returns></returns>
        public static bool LessThan(this DateTime src1, DateTime src2)
        {
            DateTimeOffset dto1 = new(src1);
            DateTimeOffset dto2 = new(src2);
            return dto1 < dto2;
        }

        /// <summary>
        /// 日付の以下判定
        /// </summary>
        /// <param name="src1"></param>
        /// <param name="src2"></param>
        /// <returns></returns>
        public static bool LessEqual(this DateTime src1, DateTime src2)
        {
            DateTimeOffset dto1 = new(src1);
            DateTimeOffset dto2 = new(src2);
            return dto1 <= dto2;
        }
    }
}
