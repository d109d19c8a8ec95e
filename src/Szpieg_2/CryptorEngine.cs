using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Szpieg_2
{
    /// <summary>
    /// Szyfrowanie tekstu plików raportów i hasła SMTP: TripleDES (CBC), wynik w Base64
    /// </summary>
    public class CryptorEngine
    {
        // Tekst klucza; przy useHashing kluczem jest jego skrót MD5, bez niego same 24 bajty tekstu.
        private const string TekstKlucza = "Szpieg_3 CryptorEngine K";

        /// <summary>
        /// Szyfruje tekst; losowy wektor IV poprzedza szyfrogram
        /// </summary>
        public static string Encrypt(string toEncrypt, bool useHashing)
        {
            byte[] dane = Encoding.UTF8.GetBytes(toEncrypt);
            using (TripleDES tdes = UtworzSzyfr(useHashing))
            {
                tdes.GenerateIV();
                using (ICryptoTransform szyfr = tdes.CreateEncryptor())
                {
                    byte[] wynik = szyfr.TransformFinalBlock(dane, 0, dane.Length);
                    MemoryStream ms = new MemoryStream();
                    ms.Write(tdes.IV, 0, tdes.IV.Length);
                    ms.Write(wynik, 0, wynik.Length);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Odszyfrowuje tekst zapisany przez Encrypt z tym samym useHashing
        /// </summary>
        public static string Decrypt(string cipherString, bool useHashing)
        {
            byte[] dane = Convert.FromBase64String(cipherString);
            using (TripleDES tdes = UtworzSzyfr(useHashing))
            {
                byte[] iv = new byte[tdes.BlockSize / 8];
                Array.Copy(dane, iv, iv.Length);
                tdes.IV = iv;
                using (ICryptoTransform szyfr = tdes.CreateDecryptor())
                {
                    byte[] wynik = szyfr.TransformFinalBlock(dane, iv.Length, dane.Length - iv.Length);
                    return Encoding.UTF8.GetString(wynik);
                }
            }
        }

        private static TripleDES UtworzSzyfr(bool useHashing)
        {
            byte[] klucz = Encoding.UTF8.GetBytes(TekstKlucza);
            if (useHashing)
            {
                using (MD5 md5 = MD5.Create())
                {
                    klucz = md5.ComputeHash(klucz);
                }
            }
            TripleDES tdes = TripleDES.Create();
            tdes.Key = klucz;
            tdes.Mode = CipherMode.CBC;
            tdes.Padding = PaddingMode.PKCS7;
            return tdes;
        }
    }
}
