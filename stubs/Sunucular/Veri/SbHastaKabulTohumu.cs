// Part of the SQL Server stand-in (stubs/Sunucular): the seed rows of the old admission database SBHASTAKABUL from
// klinik.json: units with their STS tokens, staff, the local person register (KSF) and its unit links, admissions,
// the old application's parameters and LOG. Personal fields are encrypted as the old system stores them, with the
// old library's AES (HastaKabulLibrary.Models.TntCryptoUtils, compiled in from stubs/HastaKabulLibrary) or, where
// klinik.json says so, with the HastaKabul API's (HastaKabulAPI.KriptoIslemleri). The old-system facts that the
// shared KlinikDosyasi shape does not carry are read here from the same file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using HastaKabulAPI;
using HastaKabulLibrary.Models;

namespace Sunucular.Veri
{
    public static class SbHastaKabulTohumu
    {
        public static void Yaz(string dosya, KlinikDosyasi k, GoreliTarih t, TabloYazici y)
        {
            EskiSistem e = JsonSerializer.Deserialize<EskiSistem>(File.ReadAllText(dosya), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            Func<string, string> dll = TntCryptoUtils.AES128_Encrypt;
            DateTime eskiKayit = t.Gerekli("G-400 09:00");

            // Units; a unit with sts holds an STS token (a SAML assertion) valid until then.
            Dictionary<int, BirimBilgisi> birimler = k.Birimler.ToDictionary(b => b.Id);
            foreach (BirimBilgisi b in k.Birimler)
            {
                EskiBirim eb = e.Birimler.Single(x => x.Id == b.Id);
                DateTime? bitis = t.Coz(eb.Sts);
                y.Ekle("BIRIM", ("BIRIMID", b.Id), ("BIRIMKODU", b.Kodu), ("BIRIMADI", b.Adi), ("CKYSBIRIMKODU", eb.CkysKodu),
                    ("STSTOKEN", bitis == null ? null : dll(Saml(b.Id, bitis.Value, t.Bugun))), ("STSTOKENBITIS", bitis), ("DURUM", b.Durum), ("SILINDI", b.Silindi));
            }

            // Staff, with the physicians and the nurses (ASE) of the units; former staff are passive.
            foreach (PersonelBilgisi p in k.Personel.Concat(k.EskiPersonel))
            {
                bool aktif = p.Ayrildi == null;
                y.Ekle("PERSONEL", ("PERSONELID", p.Id), ("TCKIMLIKNO", dll(p.Tc)), ("ADI", dll(p.Ad)), ("SOYADI", dll(p.Soyad)), ("DURUM", aktif), ("SILINDI", false));
                if (p.Gorev == "hekim")
                    y.Ekle("HEKIM", ("PERSONELID", p.Id), ("BIRIMID", p.BirimId), ("KIMLIKNO", p.Tc), ("HEKIMKODU", p.AileHekimiKodu), ("DURUM", aktif), ("SILINDI", false));
                else
                    y.Ekle("ASE", ("PERSONELID", p.Id), ("BIRIMID", p.BirimId), ("DURUM", aktif), ("SILINDI", false));
            }
            Func<int, PersonelBilgisi> hekimi = birimId => k.Personel.Concat(k.EskiPersonel).FirstOrDefault(p => p.Gorev == "hekim" && p.BirimId == birimId);

            // The person register: KSFID is the position in kisiler; a "dll+api" person has a second row, in the API's
            // encoding, after all the others. People not registered here came in as guests: their row dates from their
            // first admission.
            Dictionary<string, int> ksfId = new Dictionary<string, int>();
            int ekKsf = e.Kisiler.Count;
            for (int i = 0; i < e.Kisiler.Count; i++)
            {
                EskiKisi x = e.Kisiler[i];
                ksfId[x.Tc] = i + 1;
                DateTime ilkGelis = k.Kabuller.Where(a => a.Tc == x.Tc).Select(a => t.Gerekli(a.Kayit)).DefaultIfEmpty(eskiKayit).Min().AddSeconds(-3);
                foreach (string kodlama in (x.KsfKodlama ?? "dll").Split('+'))
                {
                    bool ek = kodlama == "api" && x.KsfKodlama == "dll+api";
                    Func<string, string> sifrele = kodlama == "api" ? (Func<string, string>)KriptoIslemleri.Sifrele : dll;
                    Func<string, string> enc = m => m == null ? null : sifrele(m);
                    PersonelBilgisi hekim = x.KayitliBirimId == null ? null : hekimi(x.KayitliBirimId.Value);
                    string birimKodu = x.KayitliBirimId != null ? Convert.ToString(e.Birimler.Single(b => b.Id == x.KayitliBirimId).CkysKodu, CultureInfo.InvariantCulture)
                        : x.UssKaydi?.BirimKodu?.ToString(CultureInfo.InvariantCulture) ?? "0";
                    y.Ekle("KSF", ("KSFID", ek ? ++ekKsf : i + 1), ("TCKIMLIKNO", enc(x.Tc)), ("ADI", enc(x.Ad)), ("SOYADI", enc(x.Soyad)),
                        ("HEKIMADI", enc(hekim?.Ad)), ("HEKIMSOYADI", enc(hekim?.Soyad)), ("DOGUMYERI", enc(x.DogumYeri)), ("ANAADI", enc(x.AnaAdi)),
                        ("BABAADI", enc(x.BabaAdi)), ("BIRIMKODU", birimKodu), ("HASTATURU", x.Kutuk == "tc" ? 1 : x.Kutuk == "mavikart" ? 2 : 3),
                        ("OLUMDURUM", false), ("KAYITTARIHI", x.KayitliBirimId == null || ek ? ilkGelis : eskiKayit), ("DOGUMTARIHI", t.Coz(x.DogumTarihi)));
                }
                foreach ((int? birimId, DateTime kayit) in new[] { (x.KayitliBirimId, eskiKayit), (x.EkBirimId, t.Gerekli("G-30 10:00")) })
                    if (birimId != null)
                        y.Ekle("HASTA_BIRIM", ("KSFID", i + 1), ("BIRIMID", birimId.Value), ("KSFDURUM", 1), ("DURUM", true), ("KAYITTARIHI", kayit), ("GUNCELLEMETARIHI", kayit));
            }

            // Admissions: in the person's own unit when it is open, otherwise (guests) in the first open unit.
            int acikBirim = k.Birimler.First(b => b.Durum && !b.Silindi).Id;
            foreach (KabulBilgisi a in k.Kabuller.OrderBy(a => a.Id))
            {
                EskiKisi x = e.Kisiler.Single(p => p.Tc == a.Tc);
                int birimId = x.KayitliBirimId is int kb && birimler[kb].Durum && !birimler[kb].Silindi ? kb : acikBirim;
                bool kendi = x.KayitliBirimId == birimId;
                bool kurumIci = !kendi && x.KayitliBirimId != null;
                // ISLEMTURU 1 = examination; HASTATIPI 1 own patient, 2 guest from another unit here, 3 from outside;
                // MISAFIRDURUM 1/2 for those guests (the library's enums HastaTipi, MisafirDurumu, GidecegiIslemTipi).
                y.Ekle("HASTA_KABUL", ("HASTA_KABULID", a.Id), ("KSFID", ksfId[a.Tc]), ("BIRIMID", birimId), ("SIRANO", a.SiraNo),
                    ("KAYITTARIHI", t.Gerekli(a.Kayit)), ("ISLEMTURU", 1), ("KSFDURUM", kendi ? 1 : 0), ("HASTATIPI", kendi ? 1 : kurumIci ? 2 : 3),
                    ("MISAFIRDURUM", kendi ? (int?)null : kurumIci ? 1 : 2), ("ISLEMDURUM", a.Durum),
                    ("SILINDI", e.Kabuller.Any(s => s.Id == a.Id && s.Silindi)), ("MHRSRANDEVUNO", a.MhrsNo));
            }

            // The local connection to the main database, the parameters, the application code and the USS credentials.
            y.Ekle("BAGLANTI", ("DBNAME", dll("AHBS")), ("DBSOURCE", dll(@".\SQLEXPRESS")), ("DURUM", true));
            foreach (EskiParametre p in e.EskiParametreler)
                y.Ekle("PARAMETRELER", ("BIRIMID", p.BirimId), ("PARAMETRE", p.Ad), ("DEGER", p.Deger));
            y.Ekle("PARAMETRELER", ("BIRIMID", null), ("PARAMETRE", "UygulamaKodu"), ("DEGER", dll(e.UygulamaKodu)));
            foreach (EskiBirim b in e.Birimler.Where(b => b.Uss != null))
            {
                y.Ekle("PARAMETRELER", ("BIRIMID", b.Id), ("PARAMETRE", "eskrsusername"), ("DEGER", dll(b.Uss.KullaniciAdi)));
                y.Ekle("PARAMETRELER", ("BIRIMID", b.Id), ("PARAMETRE", "eskrspassword"), ("DEGER", dll(b.Uss.KayitliSifre ?? b.Uss.Sifre)));
            }

            foreach (EskiLog l in e.EskiLog)
                y.Ekle("LOG", ("ISLEMTURU", l.Tur), ("ACIKLAMA", l.Acik || l.Aciklama.Length == 0 ? l.Aciklama : dll(l.Aciklama)),
                    ("ISLEMYAPILANKISITC", l.Tc == null || l.TcAcik ? l.Tc : dll(l.Tc)), ("KAYITTARIHI", t.Gerekli(l.Kayit)));
        }

        /// <summary>A SAML 2.0 assertion of the KPS STS, valid up to bitis (local time) from twelve hours before it,
        /// or from the start of the load day when that is earlier, so that a token still valid is so all day.</summary>
        private static string Saml(int birimId, DateTime bitis, DateTime bugun)
        {
            Func<DateTime, string> z = d => DateTime.SpecifyKind(d, DateTimeKind.Local).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            DateTime verilis = bitis.AddHours(-12) < bugun ? bitis.AddHours(-12) : bugun;
            return "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_birim" + birimId + "\" Version=\"2.0\" IssueInstant=\"" + z(verilis) +
                "\"><saml:Issuer>https://kps.nvi.gov.tr/sts</saml:Issuer><saml:Conditions NotBefore=\"" + z(verilis) + "\" NotOnOrAfter=\"" + z(bitis) +
                "\"/></saml:Assertion>";
        }

        private sealed class EskiSistem
        {
            public string UygulamaKodu { get; set; }
            public List<EskiBirim> Birimler { get; set; } = new List<EskiBirim>();
            public List<EskiKisi> Kisiler { get; set; } = new List<EskiKisi>();
            public List<EskiKabul> Kabuller { get; set; } = new List<EskiKabul>();
            public List<EskiParametre> EskiParametreler { get; set; } = new List<EskiParametre>();
            public List<EskiLog> EskiLog { get; set; } = new List<EskiLog>();
        }

        private sealed class EskiBirim
        {
            public int Id { get; set; }
            public long? CkysKodu { get; set; }
            public string Sts { get; set; }
            public UssHesabi Uss { get; set; }
        }

        private sealed class UssHesabi
        {
            public string KullaniciAdi { get; set; }
            public string Sifre { get; set; }
            public string KayitliSifre { get; set; }
        }

        private sealed class EskiKisi
        {
            public string Tc { get; set; }
            public string Kutuk { get; set; }
            public string Ad { get; set; }
            public string Soyad { get; set; }
            public string DogumTarihi { get; set; }
            public string AnaAdi { get; set; }
            public string BabaAdi { get; set; }
            public string DogumYeri { get; set; }
            public int? KayitliBirimId { get; set; }
            public int? EkBirimId { get; set; }
            public string KsfKodlama { get; set; }
            public UssKaydi UssKaydi { get; set; }
        }

        private sealed class UssKaydi
        {
            public long? BirimKodu { get; set; }
        }

        private sealed class EskiKabul
        {
            public int Id { get; set; }
            public bool Silindi { get; set; }
        }

        private sealed class EskiParametre
        {
            public int? BirimId { get; set; }
            public string Ad { get; set; }
            public string Deger { get; set; }
        }

        private sealed class EskiLog
        {
            public string Kayit { get; set; }
            public string Tur { get; set; }
            public string Tc { get; set; }
            public bool TcAcik { get; set; }
            public string Aciklama { get; set; }
            public bool Acik { get; set; }
        }
    }
}
