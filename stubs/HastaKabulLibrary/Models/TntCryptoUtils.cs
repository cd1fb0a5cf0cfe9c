// Stand-in for the old library's encryption (HastaKabulLibrary.Models.TntCryptoUtils). Also compiled into
// stubs/Sunucular so the seed is encrypted the same way. Deterministic AES-128-CBC with a fixed key and IV of its
// own; UTF-8 text zero-padded to whole 16-byte blocks, Base64. Decryption drops the zero padding again.
using System;
using System.Security.Cryptography;
using System.Text;

namespace HastaKabulLibrary.Models
{
    public static class TntCryptoUtils
    {
        private static readonly byte[] Anahtar = Ozet("TntCryptoUtils/AES128/anahtar", 16);
        private static readonly byte[] Vektor = Ozet("TntCryptoUtils/AES128/vektor", 16);

        public static string AES128_Encrypt(string metin)
        {
            if (metin == null) return null;
            byte[] acik = Encoding.UTF8.GetBytes(metin);
            byte[] blok = new byte[(acik.Length + 15) / 16 * 16];
            Array.Copy(acik, blok, acik.Length);
            using (Aes aes = YeniAes())
            using (ICryptoTransform d = aes.CreateEncryptor())
                return Convert.ToBase64String(d.TransformFinalBlock(blok, 0, blok.Length));
        }

        public static string AES128_Decrypt(string sifreli)
        {
            if (sifreli == null) return null;
            byte[] kapali = Convert.FromBase64String(sifreli);
            if (kapali.Length % 16 != 0) throw new CryptographicException("AES blok uzunluğu geçersiz.");
            byte[] acik;
            using (Aes aes = YeniAes())
            using (ICryptoTransform d = aes.CreateDecryptor())
                acik = d.TransformFinalBlock(kapali, 0, kapali.Length);
            int n = acik.Length;
            while (n > 0 && acik[n - 1] == 0) n--;
            return Encoding.UTF8.GetString(acik, 0, n);
        }

        private static Aes YeniAes()
        {
            Aes aes = Aes.Create();
            aes.KeySize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            aes.Key = Anahtar;
            aes.IV = Vektor;
            return aes;
        }

        private static byte[] Ozet(string ifade, int uzunluk)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] tam = sha.ComputeHash(Encoding.UTF8.GetBytes(ifade));
                Array.Resize(ref tam, uzunluk);
                return tam;
            }
        }
    }
}
