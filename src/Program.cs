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
        private static Program.HastaCozumSonucu muayeneHazirHasta = null;
        private static String muayeneHazirTc = null;
        private static Int32 muayeneHazirHesap = -1;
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

        /// <summary>
        /// Each delegate below is null until it is assigned, and calling it before then throws
        /// NullReferenceException.
        /// </summary>
        private static Func<String, Boolean> IsTcKimlikValid;
        private static Func<Type, Boolean> IsSerializableType;
        private static Func<Type, String> GetTypeDisplayName;
        private static Func<ParameterInfo, String> GetParameterLabel;
        private static Func<Type, Boolean> IsPublicTypeFilter;
        private static Func<Type, Boolean> IsRequestTypeFilter;
        private static Func<Type, String> GetTypeAlias;
        private static Func<String, String> NormalizeSpacing;
        private static Func<String, Boolean> IsDigitsOnly;
        private static Func<Object, DateTime> dateConverter;
        private static Func<Object, DateTime> ParseResultDate;
        private static Func<Type, String> GetTypeCaption;
        private static Func<PropertyInfo, Boolean> IsReadablePropertyFilter;
        private static Func<PropertyInfo, String> GetPropertyColumnName;
        private static Func<PropertyInfo, String> GetPropertyLabel;
        private static Func<PropertyInfo, Boolean> IsWritablePropertyFilter;
        private static Func<PropertyInfo, String> GetPropertyKey;
        private static Func<String, String> TrimTrailingSlash;
        private static Func<MethodInfo, Boolean> IsPublicMethodFilter;
        private static Func<Type, IEnumerable<MethodInfo>> ListTypeMethods;
        private static Func<MethodInfo, Boolean> IsStaticMethodFilter;
        private static Func<Char, Boolean> IsDigitChar;
        private static Func<Char, Int32> GetCharDigitValue;
        private static ConsoleCancelEventHandler onCancelKeyPress;
        private static ThreadStart workerStart;
        private static Func<IDataRecord, String> readTcKimlik;
        private static Func<IDataRecord, String> readFullName;
        private static Func<IDataRecord, String> readSiraNo;
        private static Func<IDataRecord, String> readStatusText;
        private static Func<Char, Boolean> IsLetterChar;
        private static Func<HastaCozumAdayi, Int32> GetCandidateScore;
        private static Func<HastaCozumAdayi, Boolean> IsCandidateEligible;
        private static Func<HastaCozumAdayi, Int32> GetCandidateRank;
        private static Func<HastaCozumAdayi, String> GetCandidateLabel;
        private static Func<String, Boolean> IsProtocolCode;
        private static Func<Char, Boolean> IsSeparatorChar;
        private static Action<String, String> logKeyValue;
        private static Func<String, Boolean> IsBlankText;
        private static Func<KeyValuePair<String, Object>, Boolean> IsNonNullEntry;
        private static Func<String, Boolean> IsKnownQuery;
        private static Action<Task<Object>> onTaskCompleted;
        private static Func<String, String> BuildQueryText;
        private static Func<String, String> EscapeSqlText;
        private static Func<String, String> FormatXmlValue;
        private static Func<Object> InstanceFactory;
        private static Action flushTraceLog;
        private static Action stopPollingLoop;
        private static Action startPollingLoop;
        private static Action resetSessionState;
        private static Func<Object> fetchNextRecord;
        private static Func<Object> fetchLatestResult;
        private static Func<Object> createSessionToken;
        private static Action refreshKioskView;
        private static Action closeConnections;
        private static Func<Char, Boolean> IsUpperAsciiChar;
        private static Func<Type, Boolean> IsNullableTypeFilter;
        private static Func<String, String> ToUpperInvariantText;
        private static Func<Type, Boolean> IsEnumTypeFilter;
        private static Func<ParameterInfo, String> GetParameterName;
        private static Func<Int32, Int32, SqlParameter> CreateIntParameter;
        private static Func<SqlParameter, String> GetParameterValueText;
        private static Action runInitialSetup;
        private static Action runBirimSync;
        private static Action runKioskSync;
        private static Action runMuayeneSync;
        private static Action runStatusRefresh;
        private static Action runLogRotate;
        private static Action runTokenRenewal;
        private static Action runQueueDrain;
        private static Action runAlertCheck;
        private static Action runAuditFlush;
        private static Action runCacheWarmup;
        private static Action runRetryPending;
        private static Action runHealthProbe;
        private static Action runConfigReload;
        private static Action runMetricsPush;
        private static Action runShutdownCleanup;
        private static Func<Int32, String> FormatSiraNo;
        private static Func<Object[], String> BuildSqlStatement;
        private static Func<Object[], String> BuildMessageBody;
        private static Func<Object[], String> BuildRequestPath;
        private static Func<Object[], String> BuildLogLine;
        private static Func<Object[], String> BuildKeyList;
        private static Func<SqlConnection, String, List<String>, Object> ExecuteScalarQuery;
        private static Func<BirimOkumaHedefi, Boolean> IsReadableBirimTarget;
        private static Func<BirimOkumaHedefi, String> GetBirimTargetKey;
        private static Func<IGrouping<String, BirimOkumaHedefi>, Boolean> IsMultiTargetGroup;
        private static Action<BirimOkumaHedefi, ManualResetEvent, TextWriter, Object> processBirimTarget;
        private static Func<SqlConnection, String, List<String>, Object> ExecuteNonQueryBatch;
        private static Func<String, Boolean> IsEmptyOrWhitespace;
        private static Func<String, String> NormalizeTcKimlik;
        private static Func<AnaKaynak, Tuple<String, String, Boolean>> selectKeyMatcher;
        private static Func<String, String> NormalizeAdi;
        private static Func<AnaKaynak, String> GetAnaKaynakKey;
        private static Func<IGrouping<String, AnaKaynak>, Boolean> IsDuplicateSourceGroup;
        private static Func<AnaKaynak, Tuple<String, String, Boolean>> selectFallbackMatcher;
        private static Func<Int32, Int32, String> FormatRangeLabel;
        private static Func<Int32, Int32, SqlParameter> CreateRangeParameter;
        private static Func<FieldInfo, Boolean> IsSerializedFieldFilter;
        private static Func<FieldInfo, System.Reflection.Emit.OpCode> GetFieldOpCode;
        private static Func<System.Reflection.Emit.OpCode, UInt16> GetOpCodeValue;
        private static Func<MethodBase, String> GetMethodSignatureText;
        private static Func<CustomAttributeData, Boolean> IsBrowsableAttribute;
        private static Func<MethodBase, String> GetMethodDisplayName;
        private static Func<Object, Boolean> IsNullValue;
        private static Func<Object, String> FormatObjectValue;
    }
}
