// Stand-in for the installed HastaKabul API assembly (HastaKabulAPI.dll): the API's own encryption.
// Deterministic AES-256-CBC with a fixed key and IV derived from this API's own phrase; UTF-8 text, PKCS7, Base64.

using System;
using System.Security.Cryptography;
using System.Text;

namespace HastaKabulAPI
{
    public static class KriptoIslemleri
    {
        private static readonly byte[] Anahtar = Ozet("HastaKabulAPI.KriptoIslemleri/anahtar");
        private static readonly byte[] Vektor = Ilk16(Ozet("HastaKabulAPI.KriptoIslemleri/vektor"));

        public static string Sifrele(string metin)
        {
            if (metin == null) return null;
            byte[] acik = Encoding.UTF8.GetBytes(metin);
            using (Aes aes = YeniAes())
            using (ICryptoTransform donusum = aes.CreateEncryptor())
                return Convert.ToBase64String(donusum.TransformFinalBlock(acik, 0, acik.Length));
        }

        public static string Coz(string sifreli)
        {
            if (sifreli == null) return null;
            byte[] kapali = Convert.FromBase64String(sifreli);
            using (Aes aes = YeniAes())
            using (ICryptoTransform donusum = aes.CreateDecryptor())
                return Encoding.UTF8.GetString(donusum.TransformFinalBlock(kapali, 0, kapali.Length));
        }

        private static Aes YeniAes()
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Anahtar;
            aes.IV = Vektor;
            return aes;
        }

        private static byte[] Ozet(string ifade)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(ifade));
        }

        private static byte[] Ilk16(byte[] dizi)
        {
            byte[] ilk = new byte[16];
            Array.Copy(dizi, ilk, 16);
            return ilk;
        }
    }
}
