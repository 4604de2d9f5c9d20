using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DALSATRA.Ralritor.DisplayKey.Cradle {
    /// <summary>
    /// Reads and writes a file of keyId=PIN lines (keyauthenticationinfo.conf holds PIN hashes,
    /// resetkey.conf a new PIN). The file is read afresh on every call, since the display writes it.
    /// </summary>
    public class KeyAuthenticationEditor {
        /// <summary>
        /// AES-128 key that the program and the dKey service share for the reset PIN payload.
        /// </summary>
        private static readonly byte[] RESET_PIN_KEY = {
            0x01, 0x79, 0x04, 0x91, 0xD9, 0xA2, 0xF6, 0x32, 0x4F, 0x80, 0x52, 0xEB, 0xDF, 0x27, 0xBA, 0x83
        };

        private readonly string path;

        public KeyAuthenticationEditor(string path) {
            this.path = path;
        }

        /// <summary>
        /// The key's value, or null when the file or the key's line is missing.
        /// </summary>
        public string getKeyPIN(string keyId) {
            if (!File.Exists(path))
                return null;
            foreach (string line in File.ReadAllLines(path)) {
                if (line.StartsWith(keyId + "="))
                    return line.Substring(keyId.Length + 1);
            }
            return null;
        }

        /// <summary>
        /// Replaces the key's line, or adds it.
        /// </summary>
        public void setKeyPIN(string keyId, string pin) {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            int index = lines.FindIndex(line => line.StartsWith(keyId + "="));
            if (index >= 0)
                lines[index] = keyId + "=" + pin;
            else
                lines.Add(keyId + "=" + pin);
            File.WriteAllLines(path, lines);
        }

        public void deleteFile() {
            File.Delete(path);
        }

        /// <summary>
        /// SHA-1 of the ASCII text keyId + pin, as 40 upper-case hex digits.
        /// </summary>
        public string GetPINHash(string keyId, string pin) {
            using (SHA1 sha1 = SHA1.Create()) {
                return System.BitConverter.ToString(sha1.ComputeHash(Encoding.ASCII.GetBytes(keyId + pin))).Replace("-", "");
            }
        }

        /// <summary>
        /// AES-128, ECB, no padding: the data is one or more whole 16-byte blocks.
        /// </summary>
        public byte[] GetEncryptedResetPIN(byte[] plainData) {
            using (Aes aes = Aes.Create()) {
                aes.Key = RESET_PIN_KEY;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
                    return encryptor.TransformFinalBlock(plainData, 0, plainData.Length);
                }
            }
        }
    }
}
