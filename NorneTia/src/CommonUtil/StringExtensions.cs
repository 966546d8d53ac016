/*
 * Extension helpers on strings: emptiness and case-insensitive checks that accept null,
 * culture-aware formatting, and shape checks for URIs and email addresses.
 */
using System;
using System.Globalization;
using System.Net.Mail;

namespace CommonUtil
{
    /// <summary>
    /// 文字列拡張関数
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// null または空文字か
        /// </summary>
        public static bool IsEmpty(this string? str)
        {
            return string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// null でも空文字でもないか
        /// </summary>
        public static bool IsNotEmpty(this string? str)
        {
            return !string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// 大文字小文字を区別せずに一致するか
        /// </summary>
        public static bool CompareNoCase(this string? str, string? other)
        {
            return string.Equals(str, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 書式文字列に引数を埋め込む
        /// </summary>
        public static string Build(this string format, params object[] args)
        {
            // Formats with the current culture, so numbers and dates follow the user's settings.
            // Too few arguments for the placeholders throws FormatException.
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }

        /// <summary>
        /// http または https の絶対 URI か
        /// </summary>
        public static bool IsValidUri(this string? str)
        {
            // Relative URIs and other schemes such as ftp are rejected.
            return Uri.TryCreate(str, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// メールアドレスの形式か
        /// </summary>
        public static bool IsValidEmail(this string? str)
        {
            // Requiring Address to equal the input rejects forms that MailAddress accepts but
            // rewrites, such as a display name with an address in angle brackets, or surrounding
            // spaces.
            return MailAddress.TryCreate(str, out MailAddress? address) && address.Address == str;
        }
    }
}
