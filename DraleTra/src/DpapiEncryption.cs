/*
 * Encrypts and decrypts text with Windows DPAPI. Encrypt turns the text into UTF-8 bytes, protects
 * them in the current-user scope with no extra entropy, and returns Base64. Decrypt runs the same
 * three steps in reverse, so only a string from Encrypt, decrypted by the same Windows user,
 * round-trips.
 */
using System.Security.Cryptography;
using System.Text;

public class DpapiEncryption
{
    // 文字列を暗号化
    public static string Encrypt(string plainText)
    {
        // 平文をバイト配列に変換
        byte[] dataBytes = Encoding.UTF8.GetBytes(plainText);
        // 暗号化
        byte[] encryptedData = ProtectedData.Protect(dataBytes, null, DataProtectionScope.CurrentUser);
        // Base64文字列に変換して返す
        return Convert.ToBase64String(encryptedData);
    }

    // 文字列を復号化
    public static string Decrypt(string encryptedText)
    {
        // Base64文字列をバイト配列に変換
        byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
        // 復号化
        byte[] decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
        // バイト配列を文字列に変換して返す
        return Encoding.UTF8.GetString(decryptedBytes);
    }
}
