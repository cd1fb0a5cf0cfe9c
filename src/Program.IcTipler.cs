/*
 * Nested helper types of the partial Program class, plus one method that reads person rows for
 * appointment candidates. Most types are plain data holders or reflection-based predicate holders,
 * and they read property values through OzellikMetni and OzellikDegeri. UssTestTasiyicisi is a
 * fake HTTP handler: it accepts only GET requests that carry three non-empty headers, and answers
 * with a status and body set beforehand. RandevuKisileriniOku gathers distinct KisiID values,
 * converts them to the table's exact KisiID type, and queries the person table in batches of 200
 * using a Contains expression built by SorguParcasi.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Command-line style options bag; the constructor sets only ServisPortu and
        /// YerelKabulSayisi, so every other flag starts false, every int 0 and every string null.
        /// </summary>
        private sealed class Ayarlar
        {
            public string UygulamaDizini { get; set; }
            public int ServisPortu { get; set; }
            public bool BaslangicDogrula { get; set; }
            public bool YerelHastaKontrolStdin { get; set; }
            public string YerelHastaKontrolTc { get; set; }
            public bool YerelDurum { get; set; }
            public bool SozlesmeDok { get; set; }
            public bool BirimProfilleri { get; set; }
            public bool ParametreListesi { get; set; }
            public bool MhrsListeStdin { get; set; }
            public string MhrsListeBirimKodu { get; set; }
            public bool MhrsYarinStdin { get; set; }
            public string MhrsYarinBirimKodu { get; set; }
            public bool MhrsTcRandevuStdin { get; set; }
            public string MhrsTcRandevuTc { get; set; }
            public bool YerelKabulDok { get; set; }
            public int YerelKabulSayisi { get; set; }
            public bool SemaDok { get; set; }
            public string SemaTablolari { get; set; }
            public bool KriptoTani { get; set; }
            public bool YerelSayim { get; set; }
            public int KabulSayilariGun { get; set; }
            public bool HastaEnumDok { get; set; }
            public string DllMetotFiltre { get; set; }
            public bool YolBDogrulaStdin { get; set; }
            public string YolBDogrulaTc { get; set; }
            public bool YolBBirimStdin { get; set; }
            public int YolBBirimKsfId { get; set; }

            public Ayarlar()
            {
                ServisPortu = 3858;
                YerelKabulSayisi = 6;
            }
        }


        private sealed class KsfUyumPlani
        {
            internal int KsfId;
            internal string Tc;
            internal string[] Once;
            internal string[] Sonra;
            internal string[] Kaynak;
            internal int DegisenAlanSayisi;
        }

        /// <summary>
        /// Every string field starts as an empty string rather than null, aday_ksf_idleri starts as
        /// an empty array, surum as 1 and kaynak as yerel_kayit, so a result that is never filled
        /// still carries these values.
        /// </summary>
        private sealed class HastaCozumSonucu
        {
            public bool bulundu;
            public int ksf_id;
            public int kayitli_birim_id;
            public int surum = 1;
            public int[] aday_ksf_idleri = new int[0];
            public string ad = "";
            public string soyad = "";
            public string aile_hekimi = "";
            public string kayitli_birim_kodu = "";
            public string kayitli_ckys = "";
            public string kayitli_birim_adi = "";
            public string kayitli_birim_adresi = "";
            public string kayitli_il = "";
            public string uyari_kodu = "";
            public string kaynak = "yerel_kayit";
        }

        /// <summary>
        /// Unlike HastaCozumSonucu, no field has an initializer, so any string here may be null
        /// until assigned.
        /// </summary>
        private sealed class HastaCozumAdayi
        {
            internal int Id;
            internal int BirimId;
            internal string Ad;
            internal string Soyad;
            internal string HekimAd;
            internal string HekimSoyad;
            internal string BirimKodu;
        }

        private sealed class HastaUssTestHasta
        {
            public string hastaAdSoyad { get; set; }
            public string hekimAdSoyad { get; set; }
            public HastaUssTestBirimBilgileri birimBilgileri { get; set; }
        }

        private sealed class HastaUssTestBirimBilgileri
        {
            public string adi { get; set; }
            public string adresi { get; set; }
            /// <summary>
            /// Nullable so a missing unit code can be told apart from a code of zero, whereas
            /// CkysBirimKodu in HastaUssTestYerelBirim is a plain long.
            /// </summary>
            public Nullable<long> kodu { get; set; }
        }

        private sealed class HastaUssTestYerelBirim
        {
            public int AileHekimligiBirimiID { get; set; }
            public string BirimKodu { get; set; }
            public long CkysBirimKodu { get; set; }
            public bool Durum { get; set; }
            public bool Silindi { get; set; }
        }

        private sealed class UssTestTasiyicisi : System.Net.Http.HttpMessageHandler
        {
            internal int Cagri;
            internal Uri SonAdres;
            internal System.Net.HttpStatusCode Durum = System.Net.HttpStatusCode.OK;
            /// <summary>
            /// Default body reports durum 1 with a null sonuc, so a test that sets nothing gets a
            /// successful status with no patient.
            /// </summary>
            internal string Govde = "{\"durum\":1,\"sonuc\":null}";
            internal bool ZamanAsimi;
            protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage istek, System.Threading.CancellationToken iptal)
            {
                // The count and address are recorded before any check, so a rejected request still
                // counts as a call.
                this.Cagri++;
                this.SonAdres = istek.RequestUri;
                if (istek.Method != System.Net.Http.HttpMethod.Get)
                {
                    throw new InvalidOperationException("test_get_degil");
                }
                foreach (string baslik in new string[] { "KullaniciAdi", "Sifre", "UygulamaKodu" })
                {
                    // Single() also throws if a header was added more than once, so each of the
                    // three headers must appear exactly once with a non-empty value.
                    if (!istek.Headers.Contains(baslik) || string.IsNullOrEmpty(istek.Headers.GetValues(baslik).Single()))
                    {
                        throw new InvalidOperationException("test_baslik_bos");
                    }
                }
                // Checked after the method and header checks, so a request with a missing header
                // reports test_baslik_bos even when a timeout is requested.
                if (this.ZamanAsimi)
                {
                    throw new TaskCanceledException();
                }
                // The response is built fresh on each call from the current Durum and Govde, so
                // changing them between calls changes later answers.
                System.Net.Http.HttpResponseMessage yanit = new System.Net.Http.HttpResponseMessage(this.Durum);
                yanit.Content = new System.Net.Http.StringContent(this.Govde);
                return Task.FromResult<System.Net.Http.HttpResponseMessage>(yanit);
            }
        }

        public sealed class UssTestYaniti
        {
            public int durum { get; set; }
            public string Mesaj { get; set; }
            public UssTestHasta sonuc { get; set; }
        }

        public sealed class UssTestHasta
        {
            public string hastaAdSoyad { get; set; }
            public string hekimAdSoyad { get; set; }
        }

        private sealed class UssTestAsm
        {
            /// <summary>
            /// A public static field, so any reassignment is seen by every later reader in the
            /// process.
            /// </summary>
            public static string FirmaKodu = "sentetik-firma-alani";
        }

        /// <summary>
        /// The exception message is the error code itself; the three optional details default to
        /// null, meaning not known, and their private setters mean only the constructor assigns
        /// them.
        /// </summary>
        private sealed class KpsTaniHatasi : Exception
        {
            internal Nullable<int> ServisKodu { get; private set; }
            internal Nullable<bool> ServisAciklamasiVar { get; private set; }
            internal Nullable<bool> YanitSonucuVar { get; private set; }

            internal KpsTaniHatasi(string kod, Nullable<int> servisKodu = null, Nullable<bool> servisAciklamasiVar = null, Nullable<bool> yanitSonucuVar = null) : base(kod)
            {
                this.ServisKodu = servisKodu;
                this.ServisAciklamasiVar = servisAciklamasiVar;
                this.YanitSonucuVar = yanitSonucuVar;
            }
        }

        private sealed class KpsTaniIstegi
        {
            internal int BirimId;
            internal int KsfId;
            internal bool Canli;
        }

        private sealed class KpsTestBirim
        {
            public int AileHekimligiBirimiID { get; set; }
            public bool Durum { get; set; }
            public bool Silindi { get; set; }
        }

        private sealed class KpsTestYanit
        {
            /// <summary>
            /// Typed as object so the error block can be any shape; the same loose field recurs on
            /// KpsTestKutuk and KpsTestKisi, so an error can sit at any of three levels.
            /// </summary>
            public object HataBilgisi { get; set; }
            public KpsTestSonuc Sonuc { get; set; }
        }

        private sealed class KpsTestSonuc
        {
            public KpsTestKutuk TCVatandasiKisiKutukleri { get; set; }
            public KpsTestKutuk MaviKartliKisiKutukleri { get; set; }
            public KpsTestKutuk YabanciKisiKutukleri { get; set; }
        }

        private sealed class KpsTestKutuk
        {
            public KpsTestKisi KisiBilgisi { get; set; }
            public object HataBilgisi { get; set; }
        }

        private sealed class KpsTestKisi
        {
            public string TCKimlikNo { get; set; }
            public string KimlikNo { get; set; }
            public object HataBilgisi { get; set; }
            public KpsTestTemel TemelBilgisi { get; set; }
        }

        private sealed class KpsTestTemel
        {
            public string Ad { get; set; }
            public string Soyad { get; set; }
            public KpsTestTarih DogumTarih { get; set; }
        }

        private sealed class KpsTestTarih
        {
            /// <summary>
            /// Each date part is nullable, so a birth date with only the year known can be
            /// represented.
            /// </summary>
            public Nullable<int> Yil { get; set; }
            public Nullable<int> Ay { get; set; }
            public Nullable<int> Gun { get; set; }
        }

        private sealed class KpsTestHata
        {
            /// <summary>
            /// object so the code can hold either a number or a text value.
            /// </summary>
            public object Kod { get; set; }
            public string Aciklama { get; set; }
        }

        private sealed class BirimKesifSonucu
        {
            public string birimKodu;
            public string dbSource;
            public string dbName;
            public bool baglandi;
            public object veri;
            public string[] uyarilar;
            public long sureMs;
        }

        private sealed class BirimOkumaHedefi
        {
            public string Birim;
            public string Sunucu;
            public string Katalog;
            public string Baglanti;
            public string Hata;
        }

        private sealed class AnaKaynak
        {
            internal string Birim;
            internal string Baglanti;
            internal string KaynakId;
            internal bool Yerel;
        }

        private sealed class BirimProfilFiltresi
        {
            public string birimId;
            public List<object> personeller;
            /// <summary>
            /// Ids are compared as text through OzellikMetni, so an int 42 and a string "42" match.
            /// </summary>
            public bool BirimVeAktiflikUygun(object b) => OzellikMetni(b, "AileHekimligiBirimiID") == birimId && HastaProfiliAktif(b);
            /// <summary>
            /// A record passes only when its unit id equals birimId, it is active per
            /// HastaProfiliAktif, and some active entry in personeller has the same PersonelID
            /// text; personeller must be set first, since Any on a null list throws.
            /// </summary>
            public bool HedefKisiEslesiyor(object h) => OzellikMetni(h, "AileHekimligiBirimiID") == birimId && HastaProfiliAktif(h) && personeller.Any(p => OzellikMetni(p, "PersonelID") == OzellikMetni(h, "PersonelID") && HastaProfiliAktif(p));
            public bool PersonelEslesiyorMu(object a) => OzellikMetni(a, "AileHekimligiBirimiID") == birimId && HastaProfiliAktif(a) && personeller.Any(p => OzellikMetni(p, "PersonelID") == OzellikMetni(a, "PersonelID") && HastaProfiliAktif(p));
        }

        private sealed class BirimKodFiltresi
        {
            /// <summary>
            /// Plain == on the extracted text, so the match is ordinal and case-sensitive.
            /// </summary>
            public string birimKodu; public bool BirimKoduEslesiyor(object b) => OzellikMetni(b, "BirimKodu") == birimKodu;
        }

        private sealed class AileHekimligiFiltresi
        {
            public BirimKodFiltresi BirimFiltre;
            public string birimId;
            public bool AileHekimligiEslesiyor(object k) => OzellikMetni(k, "AileHekimligiBirimiID") == birimId;
        }

        private sealed class BirimKoduKarsilastirici
        {
            public string birimKodu;
            public bool BirimKoduUygun(object b) => OzellikMetni(b, "BirimKodu") == birimKodu;
        }

        private sealed class HekimAdiFiltresi
        {
            public BirimKoduKarsilastirici BirimFiltre;
            public string hekimAdi;
            /// <summary>
            /// A blank hekimAdi lets every item through; otherwise the item's value is trimmed but
            /// hekimAdi is not, and the compare ignores case under the current culture, so "Ali
            /// Veli" matches " ali veli ".
            /// </summary>
            public bool HekimAdiEslesiyor(object x) => string.IsNullOrWhiteSpace(hekimAdi) || string.Equals(OzellikMetni(x, "hekimAdSoyad").Trim(), hekimAdi, StringComparison.CurrentCultureIgnoreCase);
        }

        private sealed class KayitAnahtariSecici
        {
            /// <summary>
            /// With no key name the registration date is returned, otherwise the named property as
            /// an int; both are boxed to object so one selector covers either sort key. Convert
            /// turns a null value into DateTime.MinValue or 0, and throws on text that does not
            /// parse.
            /// </summary>
            public string anahtar; public object KayitDegeriAl(object s) => anahtar == null ? Convert.ToDateTime(OzellikDegeri(s, "KayitTarihi")) : (object)Convert.ToInt32(OzellikDegeri(s, anahtar));
        }

        private sealed class KisiIdTipBilgisi
        {
            /// <summary>
            /// The declared KisiID type, possibly Nullable&lt;T&gt;, which the Contains call's
            /// generic argument and the value array must match exactly.
            /// </summary>
            public Type tip;
        }

        /// <summary>
        /// One batch of the person lookup: the condition Contains(degerler, r.KisiID), built with
        /// the exact KisiID type so the provider can translate it.
        /// </summary>
        private sealed class SorguParcasi
        {
            public KisiIdTipBilgisi tipBilgisi;
            public Array degerler;
            /// <summary>
            /// Expression.Call finds Enumerable.Contains&lt;T&gt; with T set to tip, so degerler
            /// must be a T[]; that is why RandevuKisileriniOku creates the array with
            /// Array.CreateInstance(tip).
            /// </summary>
            public System.Linq.Expressions.Expression KisiIdKosulu(System.Linq.Expressions.ParameterExpression r) =>
                System.Linq.Expressions.Expression.Call(typeof(Enumerable), "Contains", new[] { tipBilgisi.tip },
                    System.Linq.Expressions.Expression.Constant(degerler), System.Linq.Expressions.Expression.Property(r, "KisiID"));
        }

        /// <summary>
        /// The encryption method of the installed Hasta Kabul API, used where KSF fields are kept
        /// in the API's encoding instead of the old library's AES.
        /// </summary>
        private static class YerelKriptoSaglayici
        {
            /// <summary>
            /// Fixed label naming this provider.
            /// </summary>
            public const string Ad = "kurulu_api";
            /// <summary>
            /// Both methods pass straight through to HastaKabulAPI.KriptoIslemleri with no extra
            /// handling.
            /// </summary>
            public static string Sifrele(string metin) => HastaKabulAPI.KriptoIslemleri.Sifrele(metin);
            public static string Coz(string sifreli) => HastaKabulAPI.KriptoIslemleri.Coz(sifreli);
        }

        /// <summary>
        /// Returns the person rows keyed by KisiID text for the given candidates, querying in
        /// batches so each Contains list stays at 200 values or fewer.
        /// </summary>
        private static Dictionary<string, object> RandevuKisileriniOku(object context, List<object> adaylar)
        {
            Dictionary<string, object> sonuc = new Dictionary<string, object>();
            // An empty candidate list returns at once, before KisiTable is read, so the context is
            // not checked at all.
            if (adaylar.Count == 0)
            {
                return sonuc;
            }
            object kisiTablo = OzellikDegeri(context, "KisiTable");
            // Both a non-queryable KisiTable and a row type without KisiID fail with the same
            // error code, so the caller cannot tell the two cases apart.
            IQueryable kisiSorgu = kisiTablo as IQueryable;
            if (kisiSorgu == null)
            {
                throw new InvalidOperationException("randevu_kisi_sozlesmesi_uyumsuz");
            }
            PropertyInfo kisiIdOzelligi = kisiSorgu.ElementType.GetProperty("KisiID");
            if (kisiIdOzelligi == null)
            {
                throw new InvalidOperationException("randevu_kisi_sozlesmesi_uyumsuz");
            }
            KisiIdTipBilgisi tipBilgisi = new KisiIdTipBilgisi();
            tipBilgisi.tip = kisiIdOzelligi.PropertyType;
            // For an int? KisiID, tip is Nullable<int> and the base type is int: text is converted
            // to int, then stored in an int?[] that Contains accepts.
            Type kisiIdTemelTipi = Nullable.GetUnderlyingType(tipBilgisi.tip) ?? tipBilgisi.tip;
            // Deduplicated on the text form, so a KisiID shared by several candidates is queried
            // once.
            string[] kisiIdleri = adaylar.Select(k => OzellikMetni(k, "KisiID")).Distinct().ToArray();
            // With 450 distinct ids the batches start at 0, 200 and 400, giving three queries of
            // 200, 200 and 50 values.
            for (int grupBaslangici = 0; grupBaslangici < kisiIdleri.Length; grupBaslangici += 200)
            {
                SorguParcasi parca = new SorguParcasi();
                parca.tipBilgisi = tipBilgisi;
                string[] grup = kisiIdleri.Skip(grupBaslangici).Take(200).ToArray();
                parca.degerler = Array.CreateInstance(tipBilgisi.tip, grup.Length);
                for (int i = 0; i < grup.Length; i++)
                {
                    // Invariant culture keeps number parsing independent of the machine's
                    // settings; text that is not a valid KisiID value throws here and aborts the
                    // whole lookup.
                    parca.degerler.SetValue(Convert.ChangeType(grup[i], kisiIdTemelTipi, CultureInfo.InvariantCulture), i);
                }
                // The table and this batch's condition builder go to RandevuSuz, and each row it
                // yields is merged into one dictionary across all batches.
                foreach (object kisi in RandevuSuz(kisiTablo, parca.KisiIdKosulu))
                {
                    string id = OzellikMetni(kisi, "KisiID");
                    // The first row seen for an id wins and later ones are skipped, so a repeated
                    // KisiID never makes Add throw.
                    if (!sonuc.ContainsKey(id))
                    {
                        sonuc.Add(id, kisi);
                    }
                }
            }
            return sonuc;
        }
    }
}
