namespace solreDor.Instructions.SQL {
  using System;
  using System.Linq;
  using System.Security.Cryptography;
  using System.Text;
  using System.Text.RegularExpressions;

  /// <summary>
  /// AES encryption of connection strings (or of a part of one, such as a password) with a key
  /// phrase: the encrypted text is the CryptoToken followed by the Base64 of IV and cipher.
  /// </summary>
  public static class EncodedData {
    public static string Encrypt(string plainText, string key) {
      using (var aes = Aes.Create()) {
        aes.Key = KeyBytes(key);
        using (var encryptor = aes.CreateEncryptor()) {
          byte[] plain = Encoding.UTF8.GetBytes(plainText);
          byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
          return Constants.CryptoToken + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }
      }
    }

    /// <summary>
    /// Replaces each token and the Base64 after it by its plain text; the rest stays as it is.
    /// </summary>
    public static string Decrypt(string cipherText, string key) {
      return Regex.Replace(cipherText, Regex.Escape(Constants.CryptoToken) + "([A-Za-z0-9+/]+=*)", m => {
        byte[] data = Convert.FromBase64String(m.Groups[1].Value);
        using (var aes = Aes.Create()) {
          aes.Key = KeyBytes(key);
          int ivLength = aes.BlockSize / 8;
          aes.IV = data.Take(ivLength).ToArray();
          using (var decryptor = aes.CreateDecryptor())
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, ivLength, data.Length - ivLength));
        }
      });
    }

    private static byte[] KeyBytes(string key) {
      using (var sha = SHA256.Create())
        return sha.ComputeHash(Encoding.UTF8.GetBytes(key));
    }
  }
}
