// Part of the SQL Server stand-in (stubs/Sunucular): turns klinik.json into the seed rows of the clinic's main
// AHBS database (staff, registered people, admissions and MHRS appointments, examinations and their requests,
// chronic diagnoses, injections, lab results from three sources, HYP follow-ups, work plan, measurements,
// dictionaries). Every date is relative to the load time except the deliberately implausible fixed ones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sunucular.Veri
{
    public static class AhbsTohumu
    {
        private const string Hekim = "hekim";
        private const int IstemGecikmesiDk = 5;

        public static void Yaz(KlinikDosyasi k, GoreliTarih t, TabloYazici y)
        {
            Dictionary<string, KisiBilgisi> kisiler = k.Kisiler.ToDictionary(x => x.Tc);
            Dictionary<int, BirimBilgisi> birimler = k.Birimler.ToDictionary(x => x.Id);
            List<PersonelBilgisi> tumPersonel = k.Personel.Concat(k.EskiPersonel).ToList();
            Func<int, PersonelBilgisi> hekimi = birimId =>
                k.Personel.FirstOrDefault(p => p.Gorev == Hekim && p.BirimId == birimId)
                ?? k.EskiPersonel.FirstOrDefault(p => p.Gorev == Hekim && p.BirimId == birimId);
            Func<int, PersonelBilgisi> asesi = birimId => k.Personel.FirstOrDefault(p => p.Gorev != Hekim && p.BirimId == birimId);
            int varsayilanBirim = k.Birimler.First(b => b.Durum && !b.Silindi).Id;
            Func<string, int> kisininBirimi = tc => Kisi(kisiler, tc).KayitliBirimId ?? varsayilanBirim;

            // Dictionaries.
            foreach (Icd10Bilgisi i in k.Icd10)
                y.Ekle("S_ICD10", ("KODU", i.Kodu), ("ADI", i.Adi));
            foreach (IlacBilgisi i in k.Ilaclar)
                y.Ekle("S_ILACLAR", ("BARKOD", i.Barkod), ("ILACADI", i.Adi));
            foreach (SabitBilgisi s in k.Sabitler)
                y.Ekle("S_SABITLER", ("ANAKOD", s.AnaKod), ("ALTKOD", s.AltKod), ("ACIKLAMA", s.Aciklama), ("DURUM", s.Durum));

            // Staff: current staff active ('1'), former staff inactive ('0').
            foreach (PersonelBilgisi p in tumPersonel)
            {
                bool aktif = k.Personel.Contains(p);
                y.Ekle("S_PERSONEL", ("TCKIMLIKNO", p.Tc), ("PERSONELADI", p.Ad), ("PERSONELSOYADI", p.Soyad),
                    ("AILEHEKIMIKODU", p.AileHekimiKodu ?? hekimi(p.BirimId)?.AileHekimiKodu),
                    ("GOREVI", p.Gorev == Hekim ? "AİLE HEKİMİ" : "AİLE SAĞLIĞI ELEMANI"), ("DURUM", aktif ? "1" : "0"));
            }

            // Registered people (a person with no unit is not registered with this clinic's physicians).
            foreach (KisiBilgisi kisi in k.Kisiler.Where(x => x.KayitliBirimId != null))
            {
                BirimBilgisi birim = birimler[kisi.KayitliBirimId.Value];
                SaglikKaydi saglik = k.Saglik.FirstOrDefault(s => s.Tc == kisi.Tc);
                string il = birim.Kodu.Substring(0, 2);
                y.Ekle("S_KSF", ("TCKIMLIKNO", kisi.Tc), ("ADI", kisi.Ad), ("SOYADI", kisi.Soyad), ("DOGUMTARIHI", t.Coz(kisi.DogumTarihi)),
                    ("AILEHEKIMIKODU", hekimi(birim.Id)?.AileHekimiKodu), ("AHBIRIMKODU", birim.Kodu), ("AHBIRIMADI", birim.Adi),
                    ("AHIL", il), ("KAYITLIOLDUGUIL", saglik?.KayitliOlduguIl ?? il));
            }

            // Admissions and MHRS appointments.
            foreach (KabulBilgisi a in k.Kabuller.OrderBy(x => x.Id))
            {
                KisiBilgisi kisi = Kisi(kisiler, a.Tc);
                y.Ekle("H_HASTA_KABUL", ("ID", a.Id), ("TCKIMLIKNO", a.Tc), ("ADI", kisi.Ad), ("SOYADI", kisi.Soyad),
                    ("DOGUMTARIHI", t.Coz(kisi.DogumTarihi)), ("KAYITTARIHI", t.Gerekli(a.Kayit)), ("SIRANO", a.SiraNo), ("DURUM", a.Durum),
                    ("MHRSNO", a.MhrsNo), ("RANDEVUTARIHI", t.Coz(a.Randevu)), ("MHRSTELEFON1", a.Telefon));
            }

            foreach (SaglikKaydi s in k.Saglik) Kisi(kisiler, s.Tc);
            HashSet<int> kabulIdleri = new HashSet<int>(k.Kabuller.Select(a => a.Id));

            // Examinations and their requests, oldest first so that request ids grow with time.
            int protokol = 15000;
            foreach ((string tc, Muayene m) in Hepsi(k, s => s.Muayeneler, m => t.Coz(m.Gelis)))
            {
                if (m.KabulId != null && !kabulIdleri.Contains(m.KabulId.Value))
                    throw new InvalidDataException("klinik.json: muayene " + m.Id + " bilinmeyen kabul " + m.KabulId);
                DateTime gelis = t.Gerekli(m.Gelis);
                y.Ekle("H_MUAYENE_KABUL", ("ID", m.Id), ("TCKIMLIKNO", tc), ("HASTAKABULID", m.KabulId), ("GELISTARIHI", gelis),
                    ("MUAYENEBITISZAMANI", t.Coz(m.Bitis)));
                protokol++;
                int birimId = kisininBirimi(tc);
                PersonelBilgisi doktor = hekimi(birimId);
                PersonelBilgisi ase = asesi(birimId);
                foreach (Istem i in m.Istemler)
                {
                    DateTime kayit = gelis.AddMinutes(IstemGecikmesiDk);
                    bool lab = i.Kod.TrimStart().StartsWith("L", StringComparison.Ordinal);
                    string ornekNo = i.OrnekNo ?? (lab ? m.OrnekNo ?? "" : "0");
                    string kullanici = i.Kullanici == Hekim || ase == null ? doktor.Tc : ase.Tc;
                    y.Ekle("H_MUAYENE_ISTEMLER", ("MUAYENEID", (long)m.Id), ("ISTEMKODU", i.Kod), ("ISTEMACIKADI", i.Ad), ("PANELADI", i.Panel),
                        ("MIKTAR", 1), ("ONAY", i.Onay ?? 1), ("GONDERIMDURUM", i.Gonderim ?? 0), ("DURUM", 1), ("SONUCDURUM", i.Sonuc ?? 0),
                        ("ISLEMTURU", 1), ("MOBIL", i.Mobil ?? 0), ("PRTID", protokol), ("ORNEKNO", ornekNo), ("KAYITTARIHI", kayit),
                        ("DEGISTIRMETARIHI", i.DegisiklikDk == null ? (DateTime?)null : kayit.AddMinutes(i.DegisiklikDk.Value)),
                        ("NUMUNEZAMANI", i.NumuneDk == null ? (DateTime?)null : kayit.AddMinutes(i.NumuneDk.Value)),
                        ("AILEHEKIMIKODU", doktor.AileHekimiKodu), ("DOKTORTCKIMLIKNO", i.DoktorBos ? "" : doktor.Tc),
                        ("KULLANICITCKIMLIKNO", kullanici));
                }
            }

            foreach ((string tc, KronikTani kt) in Hepsi(k, s => s.Kronik, x => t.Coz(x.Kayit)))
                y.Ekle("H_KRONIK", ("TCKIMLIKNO", tc), ("TANIKODU", kt.Kodu), ("KAYITTARIHI", t.Coz(kt.Kayit)), ("DURUM", kt.Durum));

            foreach ((string tc, Enjeksiyon e) in Hepsi(k, s => s.Enjeksiyonlar, x => t.Coz(x.Tarih)))
                y.Ekle("H_ENJEKSIYON_ILACLAR", ("TCKIMLIKNO", tc), ("BARKOD", e.Barkod), ("KAYITTARIHI", t.Coz(e.Tarih)));

            // Lab results, source "ahbs_test" (with detail rows), "melis_yerel" and "diger_tetkik".
            foreach ((string tc, TestSonucu r) in Hepsi(k, s => s.TestSonuclari, x => t.Coz(x.Istek)))
            {
                object id = y.Ekle("H_TEST_SONUCLARI", "ID", ("TCKIMLIKNO", tc), ("ORNEKNO", r.OrnekNo), ("TESTKODU", r.Kod), ("TESTADI", r.Ad),
                    ("SONUC", r.Sonuc), ("BIRIM", r.Birim), ("DEGERARALIGI", r.Referans), ("DEGERDURUM", r.DegerDurum), ("SONUCDURUM", r.SonucDurum),
                    ("ISTEKTARIHI", t.Coz(r.Istek)), ("SONUCTARIHI", t.Coz(r.SonucTarihi)));
                foreach (TestDetayi d in r.Detay)
                    y.Ekle("H_TEST_SONUCLARI_DETAY", ("USTID", id), ("DEGER", d.Deger), ("DOSYA", d.Dosya));
            }

            foreach ((string tc, MelisSonucu r) in Hepsi(k, s => s.MelisSonuclari, x => t.Coz(x.Numune) ?? t.Coz(x.Gonderim)))
                y.Ekle("H_MELIS_ISTEM_BILGILERI", ("TCKIMLIKNO", tc), ("MUAYENEID", r.MuayeneId), ("ORNEKNO", r.OrnekNo), ("TESTADI", r.TestAdi),
                    ("TESTSONUC", r.Sonuc), ("NUMUNEALINMATARIHI", t.Coz(r.Numune)), ("TESTONAYTARIHI", t.Coz(r.Onay)),
                    ("SYSGONDERIMZAMANI", t.Coz(r.Gonderim)));

            foreach ((string tc, TetkikSonucu r) in Hepsi(k, s => s.TetkikSonuclari, x => t.Coz(x.Numune) ?? t.Coz(x.SonucTarihi)))
                y.Ekle("H_TETKIK_SONUCLARI", ("TCKIMLIKNO", tc), ("TETKIK", r.Tetkik), ("TETKIKSONUCU", r.Sonuc), ("TETKIKSONUCUSTR", r.SonucMetni),
                    ("TETKIKSONUCUBIRIMI", r.Birim), ("TETKIKORNEGININALINDIGIZAMAN", t.Coz(r.Numune)), ("TETKIKSONUCTARIHI", t.Coz(r.SonucTarihi)));

            // HYP follow-ups and the work plan.
            foreach ((string tc, HypIzlem h) in Hepsi(k, s => s.HypIzlemler, x => t.Coz(x.Kayit)))
                y.Ekle("H_HYP_IZLEM", ("TCKIMLIKNO", tc), ("TAKIPTIPI", h.TakipTipi), ("HASTALIKTURU", h.HastalikTuru),
                    ("PLANLANANTARIH", t.Coz(h.Plan)), ("YAPILMATARIHI", t.Coz(h.Yapilma)), ("KAYITTARIHI", t.Coz(h.Kayit)));

            foreach ((string tc, IsPlaniKalemi p) in Hepsi(k, s => s.IsPlani, x => t.Coz(x.Tarih)))
                y.Ekle("H_IS_PLANI", ("TCKIMLIKNO", tc), ("ISLEMTURU", p.IslemTuru), ("DURUM", p.Durum), ("TARIH", t.Coz(p.Tarih)),
                    ("SONTARIH", t.Coz(p.SonTarih)));

            // Measurements, stored in the units they were entered in; BKI from the real kg/m values.
            foreach ((string tc, Olcum o) in Hepsi(k, s => s.ObeziteIzlem, x => t.Coz(x.Tarih)))
                y.Ekle("H_OBEZITE_IZLEM", ("TCKIMLIKNO", tc), ("IZLEMTARIHI", t.Coz(o.Tarih)), ("BOY", o.Boy), ("AGIRLIK", o.Agirlik),
                    ("BKI", Bki(o)), ("DURUM", o.Durum));

            foreach ((string tc, Olcum o) in Hepsi(k, s => s.BebekCocukIzlem, x => t.Coz(x.Tarih)))
                y.Ekle("H_BC_IZLEM", ("TCKIMLIKNO", tc), ("IZLEMTARIHI", t.Coz(o.Tarih)), ("BOY", o.Boy), ("AGIRLIK", o.Agirlik), ("DURUM", o.Durum));
        }

        private static KisiBilgisi Kisi(Dictionary<string, KisiBilgisi> kisiler, string tc)
        {
            KisiBilgisi kisi;
            if (tc == null || !kisiler.TryGetValue(tc, out kisi))
                throw new InvalidDataException("klinik.json: kisiler içinde olmayan TC " + tc);
            return kisi;
        }

        /// <summary>Every person's items of one kind, ordered by the given date (stable; no date first).</summary>
        private static List<(string Tc, T Oge)> Hepsi<T>(KlinikDosyasi k, Func<SaglikKaydi, List<T>> sec, Func<T, DateTime?> tarih)
        {
            return k.Saglik.SelectMany(s => (sec(s) ?? new List<T>()).Select(o => (s.Tc, o)))
                .OrderBy(x => tarih(x.o) ?? DateTime.MinValue).ToList();
        }

        private static decimal? Bki(Olcum o)
        {
            decimal boyM = o.BoyBirimi == "m" ? o.Boy : o.Boy / 100m;
            decimal kg = o.AgirlikBirimi == "g" ? o.Agirlik / 1000m : o.Agirlik;
            if (boyM <= 0 || kg <= 0) return null;
            return Math.Round(kg / (boyM * boyM), 2);
        }
    }
}
