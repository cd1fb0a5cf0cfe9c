// Stand-in for the installed HastaKabul API assembly (HastaKabulAPI.dll): the KPS person query.
// The SAML assertion is checked for real; the KPS registry is the "kisiler" list of the clinic file named by the
// environment variable KPS_KAYIT_DOSYASI (stubs/veri/klinik.json), read at every call. Unset means an empty registry.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;

namespace HastaKabulAPI
{
    public static class KPSHizmetler
    {
        private const string KayitDosyasiDegiskeni = "KPS_KAYIT_DOSYASI";

        private static readonly string[] SamlAdAlanlari =
        {
            "urn:oasis:names:tc:SAML:1.0:assertion",
            "urn:oasis:names:tc:SAML:2.0:assertion"
        };

        public static KPSSorguSonucu KPSSorgusuYap(string token, string tcKimlikNo)
        {
            string tokenHatasi = TokenHatasi(token, DateTimeOffset.UtcNow);
            if (tokenHatasi != null)
                return Hatali(401, tokenHatasi);

            Dictionary<string, object> kayit = KayitBul(tcKimlikNo);
            if (kayit == null)
                return new KPSSorguSonucu();

            string kutuk = Metin(kayit, "kutuk");
            DateTime dogum = DateTime.ParseExact(Metin(kayit, "dogumTarihi"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            KisiBilgisi kisi = new KisiBilgisi
            {
                TCKimlikNo = kutuk == "tc" ? tcKimlikNo : "",
                KimlikNo = kutuk == "tc" ? null : tcKimlikNo,
                TemelBilgisi = new TemelBilgisi
                {
                    Ad = Metin(kayit, "ad"),
                    Soyad = Metin(kayit, "soyad"),
                    DogumTarih = new Tarih { Yil = dogum.Year, Ay = dogum.Month, Gun = dogum.Day }
                }
            };
            KisiKutugu kisiKutugu = new KisiKutugu { KisiBilgisi = kisi };
            KisiKutukleri sonuc = new KisiKutukleri();
            switch (kutuk)
            {
                case "tc": sonuc.TCVatandasiKisiKutukleri = kisiKutugu; break;
                case "mavikart": sonuc.MaviKartliKisiKutukleri = kisiKutugu; break;
                case "yabanci": sonuc.YabanciKisiKutukleri = kisiKutugu; break;
                default: throw new InvalidDataException("KPS kaydında bilinmeyen kütük: " + kutuk);
            }
            return new KPSSorguSonucu { Sonuc = sonuc };
        }

        // Returns null for a usable token, else the reason. The token must hold exactly one SAML 1.0/2.0 Assertion
        // with exactly one Conditions whose NotOnOrAfter (required) is after now and NotBefore (if given) not after now.
        private static string TokenHatasi(string token, DateTimeOffset simdi)
        {
            if (string.IsNullOrWhiteSpace(token))
                return "Token boş.";
            XmlDocument belge = new XmlDocument { XmlResolver = null };
            try
            {
                XmlReaderSettings ayarlar = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (StringReader metin = new StringReader(token))
                using (XmlReader okuyucu = XmlReader.Create(metin, ayarlar))
                    belge.Load(okuyucu);
            }
            catch (XmlException)
            {
                return "Token XML olarak okunamadı.";
            }

            List<XmlElement> assertionlar = SamlElemanlari(belge.DocumentElement, "Assertion");
            if (assertionlar.Count != 1)
                return "Token tek bir SAML Assertion içermiyor.";
            List<XmlElement> kosullar = SamlElemanlari(assertionlar[0], "Conditions");
            if (kosullar.Count != 1)
                return "SAML Assertion tek bir Conditions içermiyor.";
            try
            {
                string bitis = kosullar[0].GetAttribute("NotOnOrAfter");
                string baslangic = kosullar[0].GetAttribute("NotBefore");
                if (bitis.Length == 0)
                    return "Conditions NotOnOrAfter içermiyor.";
                if (XmlConvert.ToDateTimeOffset(bitis) <= simdi)
                    return "Token süresi dolmuş.";
                if (baslangic.Length > 0 && XmlConvert.ToDateTimeOffset(baslangic) > simdi)
                    return "Token henüz geçerli değil.";
            }
            catch (FormatException)
            {
                return "Conditions tarihleri okunamadı.";
            }
            return null;
        }

        private static List<XmlElement> SamlElemanlari(XmlElement kok, string ad)
        {
            List<XmlElement> bulunanlar = new List<XmlElement>();
            if (kok == null) return bulunanlar;
            if (kok.LocalName == ad && SamlAdAlanlari.Contains(kok.NamespaceURI))
                bulunanlar.Add(kok);
            foreach (XmlElement eleman in kok.GetElementsByTagName("*"))
                if (eleman.LocalName == ad && SamlAdAlanlari.Contains(eleman.NamespaceURI))
                    bulunanlar.Add(eleman);
            return bulunanlar;
        }

        private static Dictionary<string, object> KayitBul(string kimlikNo)
        {
            string yol = Environment.GetEnvironmentVariable(KayitDosyasiDegiskeni);
            if (string.IsNullOrEmpty(yol))
                return null;
            JavaScriptSerializer cozucu = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> klinik = cozucu.DeserializeObject(File.ReadAllText(yol)) as Dictionary<string, object>;
            object kisiler;
            if (klinik == null || !klinik.TryGetValue("kisiler", out kisiler) || !(kisiler is IEnumerable))
                throw new InvalidDataException("KPS kayıt dosyasında kisiler listesi yok: " + yol);
            return ((IEnumerable)kisiler).OfType<Dictionary<string, object>>()
                .FirstOrDefault(kisi => Metin(kisi, "tc") == kimlikNo);
        }

        private static string Metin(Dictionary<string, object> kayit, string ad)
        {
            object deger;
            return kayit.TryGetValue(ad, out deger) && deger != null ? Convert.ToString(deger, CultureInfo.InvariantCulture) : null;
        }

        private static KPSSorguSonucu Hatali(int kod, string aciklama)
        {
            return new KPSSorguSonucu { HataBilgisi = new HataBilgisi { Kod = kod, Aciklama = aciklama } };
        }
    }
}
