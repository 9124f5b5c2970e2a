/*
 * Provides helpers for the encrypted registry data. g_getDecryption turns IV-prefixed AES-CBC
 * bytes into plaintext and reports failure as false. g_getBytToChr turns the plaintext into UTF-8
 * characters, so a caller can decrypt a value and compare it as text.
 */
namespace RemovableStorage {
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// 共通処理
    /// </summary>
    public static class SelectCommon {
        // 暗号化データの先頭に付く初期化ベクトルの長さ
        private const int IV_LENGTH = 16;

        // 文字コード
        public enum CONV_CHR {
            CONV_UTF8,
        }

        /// <summary>
        /// 復号化 (AES-CBC、PKCS7。先頭16バイトが初期化ベクトル)
        /// </summary>
        /// <param name="key">復号化キー</param>
        /// <param name="encrypted">暗号化されたデータ</param>
        /// <param name="decrypted">復号化したデータ(失敗時は変更しない)</param>
        /// <returns>成功すればtrue</returns>
        public static bool g_getDecryption(byte[] key, byte[] encrypted, ref byte[] decrypted) {
            try {
                using (Aes aes = Aes.Create()) {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    // The IV comes from the first 16 bytes, so the same array carries both the IV
                    // and the ciphertext.
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(key, encrypted.Take(IV_LENGTH).ToArray())) {
                        // This decrypts from offset 16 to the end. For example, a 48-byte input
                        // has 32 ciphertext bytes, which become at most 31 plaintext bytes after
                        // PKCS7 padding is removed. With a wrong key, decryption usually fails the
                        // padding check, but it can also yield garbage bytes.
                        decrypted = decryptor.TransformFinalBlock(encrypted, IV_LENGTH, encrypted.Length - IV_LENGTH);
                    }
                }
                return true;
            } catch (CryptographicException) {
                // Only CryptographicException is turned into false. Other exceptions, for example
                // from a null array or one shorter than 16 bytes, reach the caller.
                return false;
            }
        }

        /// <summary>
        /// バイト配列を文字配列に変換
        /// </summary>
        /// <param name="bytValue">バイト配列</param>
        /// <param name="conv">文字コード</param>
        /// <returns>文字配列</returns>
        public static char[] g_getBytToChr(byte[] bytValue, CONV_CHR conv) {
            // CONV_UTF8のみ
            return Encoding.UTF8.GetChars(bytValue);
        }
    }
}
