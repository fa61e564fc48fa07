using System.Text;
using System.Security.Cryptography;

namespace InstallerActions;

internal class Credentials
{
    internal const string key = "AES_KEY_PLACEHOLDER";
    internal const string iv = "AES_IV_PLACEHOLDER";


    /// <summary>
    /// Expects Base64 AES ciphertext using the cipher's default mode and padding, and returns the
    /// plaintext as text. Invalid Base64 or a key, IV or padding mismatch makes this throw.
    /// </summary>
    public static string DecryptCredentials(string encryptedText)
    {
        byte[] keyBytes = GetAesKey(key);
        // The IV goes through the same 16-byte fitting as the key, which matches the AES block
        // size.
        byte[] ivBytes = GetAesKey(iv);

        byte[] cipherBytes = Convert.FromBase64String(encryptedText);

        using (Aes aesAlg = Aes.Create())
        {
            aesAlg.Key = keyBytes;
            aesAlg.IV = ivBytes;

            // Create a decryptor to perform the stream transform.
            using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
            {
                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherBytes))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream and return as a string.
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fits the UTF-8 bytes of a string to exactly 16 bytes. Longer input is cut and shorter input
    /// is padded with zero bytes. For example, 10 bytes become 10 bytes plus 6 zeros, and 20 bytes
    /// keep only the first 16.
    /// </summary>
    private static byte[] GetAesKey(string key)
    {
        byte[] keyBytes = Encoding.UTF8.GetBytes(key);

        // Ensure the key is 16 bytes (AES-128) by padding or truncating
        if (keyBytes.Length > 16)
        {
            Array.Resize(ref keyBytes, 16);
        }
        else if (keyBytes.Length < 16)
        {
            keyBytes = keyBytes.Concat(new byte[16 - keyBytes.Length]).ToArray();
        }

        return keyBytes;
    }
}
