using System;

using System.Text;

using System.Security.Cryptography;
using System.IO;

using System.Net.Mail;

namespace Ivr.License
{
    /// <summary>
    /// Encryption and Decryption class using symmetric key algorithm.
    /// 
    /// The algorithm used is Rijndael (aka AES) that can operate with keys 
    /// of 128, 192, and 256 bits, and a block size of 128 bits.
    /// 
    /// There are 2 ways of using it: you can either encrypt/decrypt byte arrays
    /// directly, or you can encrypt/decrypt files.
    /// 
    /// There is also the possibility of using a password instead of a 
    /// cryptographic key, in this case the password is first converted into 
    /// a key using the PasswordDeriveBytes function with a fixed salt.
    /// </summary>
    public static class EncDec
    {
        #region Data encryption and decryption

        /// <summary>
        /// Encrypt an array of bytes
        /// </summary>
        /// <param name="clearData">Data do encrypt</param>
        /// <param name="Key">Key to use</param>
        /// <param name="IV">Initialization Vector</param>
        /// <returns>Encrypted data</returns>
        public static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();

            Rijndael alg = Rijndael.Create();
            // Key must be 16, 24 or 32 bytes and IV must be 16 bytes, or the setter throws.
            alg.Key = Key;
            alg.IV = IV;

            CryptoStream cs = new CryptoStream(ms,
                alg.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(clearData, 0, clearData.Length);
            // Close flushes the final padded block into ms. ToArray is read afterwards because
            // MemoryStream.ToArray still works on a closed stream.
            cs.Close();

            return ms.ToArray();
        }

        /// <summary>
        /// Encrypt a string
        /// </summary>
        /// <param name="clearText">Text to encrypt</param>
        /// <param name="Password">Password</param>
        /// <returns>Encrypted string</returns>
        public static string Encrypt(string clearText, string Password)
        {
            // Text is encoded as UTF-16 (two bytes per char), and Decrypt decodes with the same
            // encoding. Changing either side alone breaks round-tripping. For example, "ab" gives
            // 4 bytes, which pad to one 16-byte block, so the Base64 output is 24 characters.
            byte[] clearBytes =
              System.Text.Encoding.Unicode.GetBytes(clearText);

            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
                new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                            0x00, 0x00, 0x00, 0x00, 0x00});

            // Key and IV come from one derivation stream, so order matters: the first 32 bytes are
            // the key and the next 16 are the IV. Decrypt must derive with the same password and
            // salt and call GetBytes in the same 32-then-16 order, or the result is garbage or a
            // padding error.
            return Convert.ToBase64String(Encrypt(clearBytes,
                pdb.GetBytes(32), pdb.GetBytes(16)));
        }

        /// <summary>
        /// Encrypt an array of bytes
        /// </summary>
        /// <param name="clearData">Data do encrypt</param>
        /// <param name="Password">Password</param>
        /// <returns>Encrypted data</returns>
        public static byte[] Encrypt(byte[] clearData, string Password)
        {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
                new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                            0x00, 0x00, 0x00, 0x00, 0x00});

            return Encrypt(clearData, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        /// <summary>
        /// Encrypts a file
        /// </summary>
        /// <param name="fileIn">File to encrypt</param>
        /// <param name="fileOut">Output file</param>
        /// <param name="Password">Password</param>
        public static void Encrypt(string fileIn, string fileOut, string Password)
        {

            FileStream fsIn = new FileStream(fileIn, FileMode.Open,
                FileAccess.Read);
            // OpenOrCreate does not truncate. If the existing file is longer than the new output,
            // its trailing bytes remain after the written data.
            FileStream fsOut = new FileStream(fileOut, FileMode.OpenOrCreate,
                FileAccess.Write);

            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
                new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                            0x00, 0x00, 0x00, 0x00, 0x00});

            Rijndael alg = Rijndael.Create();
            alg.Key = pdb.GetBytes(32);
            alg.IV = pdb.GetBytes(16);

            CryptoStream cs = new CryptoStream(fsOut,
                alg.CreateEncryptor(), CryptoStreamMode.Write);


            int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
            int bytesRead;

            // The loop ends when Read returns 0. The last pass writes zero bytes, which is
            // harmless.
            do {
                bytesRead = fsIn.Read(buffer, 0, bufferLen);
                cs.Write(buffer, 0, bytesRead);
            } while (bytesRead != 0);

            // Closing the CryptoStream writes the final padded block and also closes fsOut.
            cs.Close();
            fsIn.Close();
        }

        /// <summary>
        /// Decrypt an array of bytes
        /// </summary>
        /// <param name="cipherData">Data to decrypt</param>
        /// <param name="Key">Key used for the decryption</param>
        /// <param name="IV">Initialization Vector</param>
        /// <returns>Decrypted data</returns>
        public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();

            Rijndael alg = Rijndael.Create();
            alg.Key = Key;
            alg.IV = IV;

            CryptoStream cs = new CryptoStream(ms,
                alg.CreateDecryptor(), CryptoStreamMode.Write);

            cs.Write(cipherData, 0, cipherData.Length);
            // Close on the decryptor strips the padding. It throws CryptographicException when the
            // key or IV does not match or the data is not a whole number of blocks.
            cs.Close();

            return ms.ToArray();
        }

        /// <summary>
        /// Decrypt a string
        /// </summary>
        /// <param name="cipherText">Text to be decrypted</param>
        /// <param name="Password">Password to use for decryption</param>
        /// <returns>Decrypted string</returns>
        public static string Decrypt(string cipherText, string Password)
        {
            // Throws FormatException when cipherText is not valid Base64.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
                new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                            0x00, 0x00, 0x00, 0x00, 0x00});

            byte[] decryptedData = Decrypt(cipherBytes,
                pdb.GetBytes(32), pdb.GetBytes(16));

            return System.Text.Encoding.Unicode.GetString(decryptedData);
        }

        /// <summary>
        /// Decrypt an array of bytes
        /// </summary>
        /// <param name="cipherData">Data to be decrypted</param>
        /// <param name="Password">Password to use for decryption</param>
        /// <returns>Decrypted data</returns>
        public static byte[] Decrypt(byte[] cipherData, string Password)
        {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
                new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                            0x00, 0x00, 0x00, 0x00, 0x00});


            return Decrypt(cipherData, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        /// <summary>
        /// Decrypts a file
        /// </summary>
        /// <param name="fileIn">File to Decrypt</param>
        /// <param name="fileOut">Output file</param>
        /// <param name="Password">Password to use for decryption</param>
        public static void Decrypt(string fileIn, string fileOut, string Password)
        {

            FileStream fsIn = new FileStream(fileIn, FileMode.Open,
                FileAccess.Read);
            FileStream fsOut = new FileStream(fileOut, FileMode.OpenOrCreate,
                FileAccess.Write);

            PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
                new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                            0x00, 0x00, 0x00, 0x00, 0x00});

            Rijndael alg = Rijndael.Create();
            alg.Key = pdb.GetBytes(32);
            alg.IV = pdb.GetBytes(16);

            CryptoStream cs = new CryptoStream(fsOut,
                alg.CreateDecryptor(), CryptoStreamMode.Write);

            int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
            int bytesRead;

            // Same loop as Encrypt. A file that was not produced with this password fails at
            // cs.Close with a padding error.
            do {
                bytesRead = fsIn.Read(buffer, 0, bufferLen);
                cs.Write(buffer, 0, bytesRead);
            } while (bytesRead != 0);

            // Closing the CryptoStream checks the padding and also closes fsOut.
            cs.Close();
            fsIn.Close();
        }

        #endregion
    }


}
