// Stand-in for the old library's USS helpers (HastaKabulLibrary.USS_YardimciServisler): the HttpClient for the
// national USS web service with the unit's credentials (its encrypted eskrsusername/eskrspassword parameters) and the
// application code (ASM.FirmaKodu, encrypted) as the KullaniciAdi, Sifre and UygulamaKodu headers; the link of the
// patient-unit query; and its JSON reply type.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using HastaKabulLibrary.Models;

namespace HastaKabulLibrary
{
    public class USS_YardimciServisler
    {
        public const string UssAdresi = "https://ussservis.saglik.gov.tr/";

        public HttpClient GetClient(AileHekimligiBirimi birim) => GetClient(birim, UssAdresi);

        public HttpClient GetClient(AileHekimligiBirimi birim, string kokAdres)
        {
            if (string.IsNullOrWhiteSpace(ASM.FirmaKodu)) ASM.SabitleriYukle();
            string kullanici = Coz(ASM.BirimParametreDegerGetir(birim, "eskrsusername"), "uss_birim_parametresi_eksik");
            string sifre = Coz(ASM.BirimParametreDegerGetir(birim, "eskrspassword"), "uss_birim_parametresi_eksik");
            string uygulama = Coz(ASM.FirmaKodu, "uss_uygulama_kodu_hazir_degil");
            HttpClient istemci = new HttpClient { BaseAddress = new Uri(kokAdres), Timeout = TimeSpan.FromSeconds(30) };
            istemci.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            istemci.DefaultRequestHeaders.Add("KullaniciAdi", kullanici);
            istemci.DefaultRequestHeaders.Add("Sifre", sifre);
            istemci.DefaultRequestHeaders.Add("UygulamaKodu", uygulama);
            return istemci;
        }

        /// <summary>The relative link of a USS query; this stand-in knows only the patient-unit query, the other
        /// arguments (period, operation, hours, extra) are not used by it.</summary>
        public string USSLinkOlustur(string ckysBirimKodu, string tcKimlikNo, string baslangic, string bitis, string islem, int saat, string ek) =>
            "api/genel/GetHastaHekimBirimBilgisi?tcKimlikNo=" + Uri.EscapeDataString(tcKimlikNo ?? "");

        private static string Coz(object sifreli, string eksikHatasi)
        {
            string metin = Convert.ToString(sifreli);
            if (string.IsNullOrWhiteSpace(metin)) throw new InvalidOperationException(eksikHatasi);
            return TntCryptoUtils.AES128_Decrypt(metin);
        }

        /// <summary>The reply of GetHastaHekimBirimBilgisi: durum 1 with sonuc (null: USS does not know the person),
        /// or durum 0 with Mesaj.</summary>
        public class HastaBirimBilgisi
        {
            public int durum { get; set; }
            public string Mesaj { get; set; }
            public UssHasta sonuc { get; set; }
        }

        /// <summary>The person's registration as USS knows it.</summary>
        public class UssHasta
        {
            public string hastaAdSoyad { get; set; }
            public string hekimAdSoyad { get; set; }
            public UssBirim birimBilgileri { get; set; }
        }

        public class UssBirim
        {
            public string adi { get; set; }
            public string adresi { get; set; }
            /// <summary>The unit's CKYS code.</summary>
            public long? kodu { get; set; }
        }
    }
}
