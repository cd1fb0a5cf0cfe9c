using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        private const String KutuphaneAdi = "HastaKabulLibrary.dll";
        private const String AsmTipAdi = "HastaKabulLibrary.Models.ASM";
        /// <summary>
        /// The '+' is the reflection name for a type nested inside ASM. A '.' here would not
        /// resolve the type.
        /// </summary>
        private const String KioskTipAdi = "HastaKabulLibrary.Models.ASM+KioskIslemleri";
        private const String SonucTipAdi = "HastaKabulLibrary.Models.HastaSiraVerDonusMesaj";
        /// <summary>
        /// The service root ends with '/' so that relative paths can be appended without adding a
        /// separator.
        /// </summary>
        private const String UssHastaServisKoku = "https://ussservis.saglik.gov.tr/";
        /// <summary>
        /// These are the examination kind codes 0, 1 and 2. The numbers themselves are what get
        /// compared, so they must not be renumbered.
        /// </summary>
        private const Int32 MuayeneKendi = 0; private const Int32 MuayeneKurumIci = 1; private const Int32 MuayeneKurumDisi = 2;
        private static String uygulamaDizini;

        private static Boolean gercekSiraCagrisiBasladi = false;
        private static Boolean ilkAdimHastaCozumuBasladi = false;
        private static Boolean ilkAdimModu = false;
        private static Boolean ilkAdimAyrintili = false;

        private static Boolean asmHazir = false;

        /// <summary>
        /// Writes to izDosyasi go through this lock so that lines from parallel tasks do not
        /// interleave.
        /// </summary>
        private static readonly Object izKilidi = new Object();
        private static StreamWriter izDosyasi = null;
        /// <summary>
        /// This flag is volatile so that a stop request made on one thread is seen by a loop on
        /// another without taking izKilidi.
        /// </summary>
        private static volatile Boolean izDur = false;

        private static Boolean sirsizKip = false;

        /// <summary>
        /// These KSF columns are handled separately from the other fields as encrypted values. The
        /// identity number comes first: index 0 is read as the T.C. (KsfUyumPlaniniOku).
        /// </summary>
        private static readonly string[] KsfKriptoAlanlari = { "TCKIMLIKNO", "ADI", "SOYADI", "DOGUMYERI", "ANAADI", "BABAADI", "HEKIMADI", "HEKIMSOYADI" };
        /// <summary>
        /// These four fields cache one prepared patient for an examination. -1 and
        /// DateTime.MinValue mark that nothing is cached, so they should be reset together.
        /// </summary>
        private static HastaCozumSonucu muayeneHazirHasta = null;
        private static String muayeneHazirTc = null;
        private static Int32 muayeneHazirBirimId = -1;
        private static DateTime muayeneHazirZaman = DateTime.MinValue;

        /// <summary>
        /// Query names are matched against this list, so a new query must be added here too.
        /// </summary>
        private static readonly string[] AnaSorguAdlari = {
            "personel", "ilac_onerileri", "son_kabul_id", "bugunku_kabuller", "mhrs_bugun",
            "hasta_bildirimleri", "hasta_id_ile", "aile_hekim_ozeti", "klinik_ozeti"
        };

        private static List<AnaKaynak> anaKaynaklar = null;
        private static List<AnaKaynak> kioskKaynaklar = null;

        private const String KioskKabulSecimi =
            "SELECT TOP (200) h.HASTA_KABULID,k.TCKIMLIKNO,k.ADI,k.SOYADI,h.KAYITTARIHI,h.SIRANO,h.ISLEMDURUM " +
            "FROM dbo.HASTA_KABUL h " +
            "INNER JOIN dbo.BIRIM b ON b.BIRIMID=h.BIRIMID " +
            "INNER JOIN dbo.KSF k ON k.KSFID=h.KSFID " +
            "WHERE b.BIRIMKODU=@birim AND b.DURUM=1 AND b.SILINDI=0 AND h.SILINDI=0 AND h.ISLEMTURU=1 AND ";
        /// <summary>
        /// The eighth column has no name, so it can only be read by position. It yields
        /// RANDEVUTARIHI only when MHRSNO, after trimming, is neither empty nor '0'; otherwise it
        /// is NULL. For example, MHRSNO ' 0 ' gives NULL. The text ends in a space so that a WHERE
        /// or ORDER clause can be appended directly.
        /// </summary>
        private const String AnaBildirimSutunlari =
            "ID, TCKIMLIKNO, ADI, SOYADI, KAYITTARIHI, SIRANO, DURUM, CASE WHEN NULLIF(NULLIF(LTRIM(RTRIM(MHRSNO)),''),'0') IS NOT NULL THEN RANDEVUTARIHI END FROM H_HASTA_KABUL ";
        /// <summary>
        /// A result date counts as valid only if it is after 1900-01-01, not in the future, and not
        /// earlier than the request or sample date when those exist. A NULL request or sample date
        /// does not disqualify the row.
        /// </summary>
        private const String KlinikGecerliTarih =
            "sonucTarihi>'19000101' AND sonucTarihi<=GETDATE() AND " +
            "(istemTarihi IS NULL OR sonucTarihi>=istemTarihi) AND " +
            "(numuneTarihi IS NULL OR sonucTarihi>=numuneTarihi)";
        /// <summary>
        /// This gives the date a clinic row is shown under: the result date if it passes the same
        /// checks as KlinikGecerliTarih, else numuneTarihi, else istemTarihi. For example, a result
        /// dated 1900-01-01 fails the strict '&gt;' and falls back to the sample date. This text
        /// repeats the condition in KlinikGecerliTarih, so both must change together.
        /// </summary>
        private const String KlinikGorunumTarihi =
            "COALESCE(CASE WHEN sonucTarihi>'19000101' AND sonucTarihi<=GETDATE() AND " +
            "(istemTarihi IS NULL OR sonucTarihi>=istemTarihi) AND " +
            "(numuneTarihi IS NULL OR sonucTarihi>=numuneTarihi) THEN sonucTarihi END,numuneTarihi,istemTarihi)";
        /// <summary>
        /// 5000 ms means the blood result poll runs every 5 seconds.
        /// </summary>
        private const Int32 KanIzlemeAraligiMs = 5000;
    }
}
