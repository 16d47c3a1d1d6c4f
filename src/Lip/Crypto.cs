/*
 * Produces SHA-1 hashes of streams as hex strings and compares a stored hex hash with a stream's
 * hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace UCUpdater.Lip
{
    /// <summary>
    /// ハッシュコードを計算するクラス
    /// </summary>
    internal static class Crypto
    {
        /// <summary>
        /// データストリームから、ハッシュコードを生成する
        /// </summary>
        /// <param name="_dataStream">ハッシュ化するストリーム</param>
        /// <returns>ハッシュコード</returns>
        public static string ComputeHash(Stream _dataStream)
        {
            if(_dataStream == null)
                return null;

            // Hashes from the stream's current position to its end, so a caller that reads the
            // stream again must rewind it; for example bytes AB 01 become "AB-01" and then "AB01".
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                return BitConverter.ToString(sha1.ComputeHash(_dataStream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// 第一引数のハッシュコードと、第二引数のハッシュコードが一致しているどうかをチェックする
        /// </summary>
        /// <param name="_sourceHexHash">ハッシュコード文字列</param>
        /// <param name="_origin">エントリー属性などの情報</param>
        /// <returns>イコールの場合 true</returns>
        public static bool CompareHash(string _sourceHexHash, Stream _origin )
        {
            string _originHexHash = ComputeHash(_origin);

            if (string.IsNullOrEmpty(_originHexHash) || string.IsNullOrEmpty(_sourceHexHash))
                return false;

            // Case is ignored, so a lowercase stored hash still matches; a null stream or an empty
            // stored hash gives false.
            return string.Equals(_sourceHexHash, _originHexHash, StringComparison.OrdinalIgnoreCase);
        }
    }
} // UCUpdater.Lip
