// Part of the SQL Server stand-in (stubs/Sunucular): the shape of stubs/veri/klinik.json, the one plain
// description of the clinic that the stand-ins' data comes from, and its load-relative dates ("G-3 10:05").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sunucular.Veri
{
    public sealed class KlinikDosyasi
    {
        public List<BirimBilgisi> Birimler { get; set; } = new List<BirimBilgisi>();
        public List<PersonelBilgisi> Personel { get; set; } = new List<PersonelBilgisi>();
        public List<KisiBilgisi> Kisiler { get; set; } = new List<KisiBilgisi>();
        public List<PersonelBilgisi> EskiPersonel { get; set; } = new List<PersonelBilgisi>();
        public List<Icd10Bilgisi> Icd10 { get; set; } = new List<Icd10Bilgisi>();
        public List<IlacBilgisi> Ilaclar { get; set; } = new List<IlacBilgisi>();
        public List<SabitBilgisi> Sabitler { get; set; } = new List<SabitBilgisi>();
        public List<KabulBilgisi> Kabuller { get; set; } = new List<KabulBilgisi>();
        public List<SaglikKaydi> Saglik { get; set; } = new List<SaglikKaydi>();

        public static KlinikDosyasi Oku(string yol)
        {
            JsonSerializerOptions secenek = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            KlinikDosyasi dosya = JsonSerializer.Deserialize<KlinikDosyasi>(File.ReadAllText(yol), secenek);
            if (dosya == null || dosya.Birimler.Count == 0 || dosya.Kisiler.Count == 0)
                throw new InvalidDataException("klinik.json birimler/kisiler içermiyor: " + yol);
            return dosya;
        }
    }

    public sealed class BirimBilgisi
    {
        public int Id { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
        public string Adresi { get; set; }
        public bool Durum { get; set; }
        public bool Silindi { get; set; }
    }

    public sealed class PersonelBilgisi
    {
        public int Id { get; set; }
        public string Tc { get; set; }
        public string Ad { get; set; }
        public string Soyad { get; set; }
        /// <summary>"hekim" or "ase".</summary>
        public string Gorev { get; set; }
        public int BirimId { get; set; }
        /// <summary>Only on a hekim: the unit's family-physician code.</summary>
        public string AileHekimiKodu { get; set; }
        /// <summary>Former staff only: when the person left.</summary>
        public string Ayrildi { get; set; }
    }

    public sealed class KisiBilgisi
    {
        public string Tc { get; set; }
        public string Kutuk { get; set; }
        public string Ad { get; set; }
        public string Soyad { get; set; }
        public string DogumTarihi { get; set; }
        public string Cinsiyet { get; set; }
        public int? KayitliBirimId { get; set; }
    }

    public sealed class Icd10Bilgisi
    {
        public string Kodu { get; set; }
        public string Adi { get; set; }
    }

    public sealed class IlacBilgisi
    {
        public string Barkod { get; set; }
        public string Adi { get; set; }
    }

    public sealed class SabitBilgisi
    {
        public string AnaKod { get; set; }
        public string AltKod { get; set; }
        public string Aciklama { get; set; }
        public int Durum { get; set; }
    }

    /// <summary>An admission of the main database (H_HASTA_KABUL); MHRS appointments carry mhrsNo and randevu.</summary>
    public sealed class KabulBilgisi
    {
        public int Id { get; set; }
        public string Tc { get; set; }
        public string Kayit { get; set; }
        public int SiraNo { get; set; }
        public int Durum { get; set; }
        public string MhrsNo { get; set; }
        public string Randevu { get; set; }
        public string Telefon { get; set; }
    }

    /// <summary>One person's clinical facts.</summary>
    public sealed class SaglikKaydi
    {
        public string Tc { get; set; }
        public string KayitliOlduguIl { get; set; }
        public List<KronikTani> Kronik { get; set; } = new List<KronikTani>();
        public List<Enjeksiyon> Enjeksiyonlar { get; set; } = new List<Enjeksiyon>();
        public List<Muayene> Muayeneler { get; set; } = new List<Muayene>();
        public List<TestSonucu> TestSonuclari { get; set; } = new List<TestSonucu>();
        public List<MelisSonucu> MelisSonuclari { get; set; } = new List<MelisSonucu>();
        public List<TetkikSonucu> TetkikSonuclari { get; set; } = new List<TetkikSonucu>();
        public List<HypIzlem> HypIzlemler { get; set; } = new List<HypIzlem>();
        public List<IsPlaniKalemi> IsPlani { get; set; } = new List<IsPlaniKalemi>();
        public List<Olcum> ObeziteIzlem { get; set; } = new List<Olcum>();
        public List<Olcum> BebekCocukIzlem { get; set; } = new List<Olcum>();
    }

    public sealed class KronikTani
    {
        public string Kodu { get; set; }
        public string Kayit { get; set; }
        public int Durum { get; set; }
    }

    public sealed class Enjeksiyon
    {
        public string Barkod { get; set; }
        public string Tarih { get; set; }
    }

    /// <summary>An examination (H_MUAYENE_KABUL) and its requests (H_MUAYENE_ISTEMLER).</summary>
    public sealed class Muayene
    {
        public int Id { get; set; }
        public string Gelis { get; set; }
        public string Bitis { get; set; }
        public int? KabulId { get; set; }
        /// <summary>The sample number of the examination's lab requests, unless a request has its own.</summary>
        public string OrnekNo { get; set; }
        public List<Istem> Istemler { get; set; } = new List<Istem>();
    }

    public sealed class Istem
    {
        public string Kod { get; set; }
        public string Ad { get; set; }
        public string Panel { get; set; }
        public string OrnekNo { get; set; }
        public int? Onay { get; set; }
        public int? Gonderim { get; set; }
        public int? Sonuc { get; set; }
        public int? Mobil { get; set; }
        /// <summary>Minutes from the request to the sample; none means no sample taken.</summary>
        public int? NumuneDk { get; set; }
        /// <summary>Minutes from the request to its last change; none means never changed.</summary>
        public int? DegisiklikDk { get; set; }
        public bool DoktorBos { get; set; }
        /// <summary>"hekim" when the physician entered it; otherwise the unit's ASE (or the physician if there is none).</summary>
        public string Kullanici { get; set; }
    }

    public sealed class TestSonucu
    {
        public string Kod { get; set; }
        public string Ad { get; set; }
        public string Sonuc { get; set; }
        public string Birim { get; set; }
        public string Referans { get; set; }
        public string DegerDurum { get; set; }
        public int? SonucDurum { get; set; }
        public string OrnekNo { get; set; }
        public string Istek { get; set; }
        public string SonucTarihi { get; set; }
        public List<TestDetayi> Detay { get; set; } = new List<TestDetayi>();
    }

    public sealed class TestDetayi
    {
        public string Deger { get; set; }
        public string Dosya { get; set; }
    }

    public sealed class MelisSonucu
    {
        public long? MuayeneId { get; set; }
        public string OrnekNo { get; set; }
        public string TestAdi { get; set; }
        public string Sonuc { get; set; }
        public string Numune { get; set; }
        public string Onay { get; set; }
        public string Gonderim { get; set; }
    }

    public sealed class TetkikSonucu
    {
        public string Tetkik { get; set; }
        public double? Sonuc { get; set; }
        public string SonucMetni { get; set; }
        public string Birim { get; set; }
        public string Numune { get; set; }
        public string SonucTarihi { get; set; }
    }

    public sealed class HypIzlem
    {
        public int TakipTipi { get; set; }
        public int HastalikTuru { get; set; }
        public string Plan { get; set; }
        public string Yapilma { get; set; }
        public string Kayit { get; set; }
    }

    public sealed class IsPlaniKalemi
    {
        public string IslemTuru { get; set; }
        public int Durum { get; set; }
        public string Tarih { get; set; }
        public string SonTarih { get; set; }
    }

    /// <summary>A height/weight measurement as entered: height in cm (or m with boyBirimi "m"), weight in kg (or g).</summary>
    public sealed class Olcum
    {
        public string Tarih { get; set; }
        public decimal Boy { get; set; }
        public string BoyBirimi { get; set; }
        public decimal Agirlik { get; set; }
        public string AgirlikBirimi { get; set; }
        public int Durum { get; set; }
    }

    /// <summary>Turns klinik.json's dates into timestamps relative to the load time.</summary>
    public sealed class GoreliTarih
    {
        private static readonly Regex Goreli = new Regex(@"^G([+-]\d+)(?:\s+(\d{1,2}):(\d{2})(?::(\d{2}))?)?$");
        private static readonly string[] SabitBicimler = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss" };

        /// <summary>Today at 00:00 (the database's local date).</summary>
        public readonly DateTime Bugun;

        public GoreliTarih(DateTime simdi)
        {
            Bugun = DateTime.SpecifyKind(simdi.Date, DateTimeKind.Unspecified);
        }

        /// <summary>null for null/blank; otherwise "G±N[ HH:mm[:ss]]" or a fixed "yyyy-MM-dd[ HH:mm[:ss]]".</summary>
        public DateTime? Coz(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;
            Match m = Goreli.Match(metin.Trim());
            if (m.Success)
            {
                DateTime t = Bugun.AddDays(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
                if (m.Groups[2].Success)
                    t = t.Add(new TimeSpan(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                        int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                        m.Groups[4].Success ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : 0));
                return t;
            }
            DateTime sabit;
            if (DateTime.TryParseExact(metin.Trim(), SabitBicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out sabit))
                return DateTime.SpecifyKind(sabit, DateTimeKind.Unspecified);
            throw new InvalidDataException("klinik.json tarihi anlaşılmadı: " + metin);
        }

        public DateTime Gerekli(string metin)
        {
            DateTime? t = Coz(metin);
            if (t == null) throw new InvalidDataException("klinik.json: tarih gerekli");
            return t.Value;
        }
    }
}
