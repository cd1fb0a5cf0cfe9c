/*
 * Reads one person's local record from a loaded assembly through reflection and prints it to
 * standard output as KOPRU_ KEY=VALUE lines. YerelKesinKayitYaz finds the person by tc through the
 * DAO's Kisi object. It then writes the person's scalar fields, the optional results of the two
 * GetHastaKesinKayitBirim methods, and one indexed block for each unit from
 * GetAileHekimligiBirimiList for which GetHastaBirim returns an object. After that it calls
 * YerelKsfVeHastaBirimYaz, which creates a HastaKabulDB instance and scans its tables for matching
 * rows. IlkelAlanlariYaz is the shared writer for scalar fields.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;

namespace EskiSistemKoprusu
{
    internal static partial class Program
    {
        /// <summary>
        /// Throws if the DAO has no Kisi object or that object lacks GetKisi(string). If GetKisi
        /// returns null, only KOPRU_YEREL_KISI_VAR=0 is printed and nothing after it runs,
        /// including the KSF scan.
        /// </summary>
        private static void YerelKesinKayitYaz(Type asmTipi, string tc)
        {
            object dao = HastaKabulDaoGetir(asmTipi);
            object kdao = OzellikDegeri(dao, "Kisi");
            if (kdao == null) throw new InvalidOperationException("DLL kişi DAO'sunu hazırlayamadı.");

            MethodInfo mGetKisi = MetotBul(kdao.GetType(), "GetKisi", typeof(string));
            if (mGetKisi == null) throw new MissingMethodException(kdao.GetType().FullName, "GetKisi(string)");
            object kisi = mGetKisi.Invoke(kdao, new object[] { tc });
            if (kisi == null) { Console.WriteLine("KOPRU_YEREL_KISI_VAR=0"); return; }
            // Convert.ToInt32 turns a null KisiID into 0, which is then passed to every later
            // lookup.
            int kisiID = Convert.ToInt32(OzellikDegeri(kisi, "KisiID"));
            Console.WriteLine("KOPRU_YEREL_KISI_VAR=1");
            Console.WriteLine("KOPRU_YEREL_KISI_ID=" + kisiID.ToString(CultureInfo.InvariantCulture));
            IlkelAlanlariYaz("KOPRU_YEREL_KISI", kisi);

            // Both lookups are optional; a missing method just leaves out its keys and does not
            // stop the run.
            MethodInfo mKesinId = MetotBul(kdao.GetType(), "GetHastaKesinKayitBirimID", typeof(int));
            if (mKesinId != null)
            {
                object bid = mKesinId.Invoke(kdao, new object[] { kisiID });
                // A null unit ID prints the key with an empty value.
                Console.WriteLine("KOPRU_YEREL_KESIN_BIRIM_ID=" + (bid == null ? "" : Convert.ToString(bid, CultureInfo.InvariantCulture)));
            }
            MethodInfo mKesin = MetotBul(kdao.GetType(), "GetHastaKesinKayitBirim", typeof(int));
            if (mKesin != null)
            {
                object b = mKesin.Invoke(kdao, new object[] { kisiID });
                // The unit code and name go through Base64, while the CKYS code is written as
                // OzellikMetni returns it.
                Console.WriteLine("KOPRU_YEREL_KESIN_BIRIM_KODU_B64=" + Base64(OzellikMetni(b, "BirimKodu")));
                Console.WriteLine("KOPRU_YEREL_KESIN_CKYS=" + OzellikMetni(b, "CkysBirimKodu"));
                Console.WriteLine("KOPRU_YEREL_KESIN_BIRIM_ADI_B64=" + Base64(BirimAdi(b)));
            }

            // If GetHastaBirim(int, int) or the parameterless list method is missing, the count is
            // printed as 0 and the early return also skips YerelKsfVeHastaBirimYaz.
            MethodInfo mHB = MetotBul(kdao.GetType(), "GetHastaBirim", typeof(int), typeof(int));
            if (mHB == null) { Console.WriteLine("KOPRU_YEREL_HB_SAYISI=0"); return; }
            object bdao = BirimDaoGetir(asmTipi);
            // Type.EmptyTypes selects only the public, parameterless instance overload.
            MethodInfo mListe = bdao.GetType().GetMethod("GetAileHekimligiBirimiList", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (mListe == null) { Console.WriteLine("KOPRU_YEREL_HB_SAYISI=0"); return; }
            // Only matching units increment sayi, so indexes stay contiguous: if units 5, 7 and 9
            // are listed and only 7 matches, a single block HB_0 is written with AH_BIRIM_ID=7 and
            // the count is 1.
            int sayi = 0;
            foreach (object b in (System.Collections.IEnumerable)mListe.Invoke(bdao, null))
            {
                object ahValue = OzellikDegeri(b, "AileHekimligiBirimiID");
                // Units without an ID are skipped without calling GetHastaBirim.
                if (ahValue == null) continue;
                int ahId = Convert.ToInt32(ahValue);
                object hb = mHB.Invoke(kdao, new object[] { kisiID, ahId });
                if (hb == null) continue;
                Console.WriteLine("KOPRU_YEREL_HB_" + sayi + "_AH_BIRIM_ID=" + ahId.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine("KOPRU_YEREL_HB_" + sayi + "_AH_BIRIM_KODU_B64=" + Base64(OzellikMetni(b, "BirimKodu")));
                Console.WriteLine("KOPRU_YEREL_HB_" + sayi + "_CKYS=" + OzellikMetni(b, "CkysBirimKodu"));
                // The patient-unit object's fields go under the same indexed prefix as the unit
                // keys above.
                IlkelAlanlariYaz("KOPRU_YEREL_HB_" + sayi, hb);
                sayi++;
            }
            Console.WriteLine("KOPRU_YEREL_HB_SAYISI=" + sayi.ToString(CultureInfo.InvariantCulture));
            // Reached only after the full unit scan has run.
            YerelKsfVeHastaBirimYaz(asmTipi, kisi, tc);
        }

        /// <summary>
        /// A null object prints onek=&lt;null&gt;. Otherwise each public, non-indexed instance
        /// property is considered, and its type, after unwrapping Nullable, must be string,
        /// primitive, DateTime, decimal or enum; other properties are skipped.
        /// </summary>
        private static void IlkelAlanlariYaz(string onek, object nesne)
        {
            if (nesne == null) { Console.WriteLine(onek + "=<null>"); return; }
            PropertyInfo[] props = nesne.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < props.Length; i++)
            {
                var p = props[i];
                if (p.GetIndexParameters().Length > 0) continue;
                Type t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                // For example, an int? property passes as int, while a Guid or a nested object is
                // skipped.
                if (t != typeof(string) && !t.IsPrimitive && t != typeof(DateTime) && t != typeof(decimal) && !t.IsEnum) continue;
                object degerNesnesi;
                // Properties whose getter throws are skipped without output.
                try { degerNesnesi = p.GetValue(nesne, null); } catch { continue; }
                string ad = p.Name;
                string k = ad.ToLowerInvariant();
                // The match is a substring test on the lowercased name, so any name containing
                // these letters prints only the length of its Convert.ToString text, or 0 when the
                // value is null.
                if (k.Contains("tc") || k.Contains("kimlik") || k.Contains("token") || k.Contains("sifre") || k.Contains("password"))
                    Console.WriteLine(onek + "_" + ad + "_UZUNLUK=" + (degerNesnesi == null ? "0" : Convert.ToString(degerNesnesi).Length.ToString(CultureInfo.InvariantCulture)));
                else if (degerNesnesi == null)
                    Console.WriteLine(onek + "_" + ad + "=<null>");
                else if (t == typeof(string))
                {
                    string v = (string)degerNesnesi;
                    // Other string properties that are exactly 11 digits pass through Maskele with
                    // 3 and 3 before encoding.
                    if (v.Length == 11 && v.All(char.IsDigit)) v = Maskele(v, 3, 3);
                    Console.WriteLine(onek + "_" + ad + "_B64=" + Base64(v));
                }
                else if (t == typeof(DateTime))
                    Console.WriteLine(onek + "_" + ad + "=" + ((DateTime)degerNesnesi).ToString("O", CultureInfo.InvariantCulture));
                else
                    Console.WriteLine(onek + "_" + ad + "=" + Convert.ToString(degerNesnesi, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Looks across public and non-public, instance and static members, with an exact parameter
        /// type list; it returns null when there is no match, which callers test for.
        /// </summary>
        private static MethodInfo MetotBul(Type tip, string ad, params Type[] parametreler)
        {
            return tip.GetMethod(ad, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, parametreler, null);
        }

        /// <summary>
        /// OzellikDegeri is tried first; only if it yields null does the lookup fall back to a
        /// case-insensitive property search, then a field search, both including non-public
        /// members.
        /// </summary>
        private static object UyeDegeri(object nesne, string ad)
        {
            object v = OzellikDegeri(nesne, ad);
            if (v != null) return v;
            if (nesne == null) return null;
            PropertyInfo p = nesne.GetType().GetProperty(ad, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p != null) return p.GetValue(nesne, null);
            FieldInfo f = nesne.GetType().GetField(ad, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return f == null ? null : f.GetValue(nesne);
        }

        /// <summary>
        /// Prints only the names and type names of properties and fields (public and non-public)
        /// whose lowercased name contains one of the five substrings; no values are read.
        /// </summary>
        private static void UyeleriListele(string onek, object nesne)
        {
            if (nesne == null) { Console.WriteLine(onek + "_UYE=<null>"); return; }
            foreach (PropertyInfo p in nesne.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                string k = p.Name.ToLowerInvariant();
                if (k.Contains("uss") || k.Contains("kesin") || k.Contains("birim") || k.Contains("misafir") || k.Contains("kayit"))
                    Console.WriteLine(onek + "_PROP=" + p.Name + ":" + p.PropertyType.Name);
            }
            foreach (FieldInfo f in nesne.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                string k = f.Name.ToLowerInvariant();
                if (k.Contains("uss") || k.Contains("kesin") || k.Contains("birim") || k.Contains("misafir") || k.Contains("kayit"))
                    Console.WriteLine(onek + "_FIELD=" + f.Name + ":" + f.FieldType.Name);
            }
        }

        /// <summary>
        /// KSF rows match when their TC column, tried under three names in order, equals the
        /// person's TcKimlikNoEncrypted text; if that text is empty, no row matches.
        /// </summary>
        private static void YerelKsfVeHastaBirimYaz(Type asmTipi, object kisi, string tc)
        {
            string tcEnc = OzellikMetni(kisi, "TcKimlikNoEncrypted");
            Type dbTipi = TipiBul(asmTipi.Assembly, "HastaKabulLibrary.HastaKabulDB");
            // A null type from TipiBul would make Activator.CreateInstance throw
            // ArgumentNullException.
            object db = Activator.CreateInstance(dbTipi);
            // If the instance is not IDisposable, the as-cast gives null and the using block
            // disposes nothing.
            using (db as IDisposable)
            {
                // Lists the names of matching table properties so their names can be seen in the
                // output.
                foreach (PropertyInfo p in db.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    string k = p.Name.ToLowerInvariant();
                    if (k.Contains("ksf") || k.Contains("hastabirim") || k.Contains("kisi")) Console.WriteLine("KOPRU_EF_TABLO=" + p.Name);
                }
                var ksfler = TabloBul(db, "KsfTable", "KSFTable", "Ksfs", "KSF");
                string ksfId = null;
                int ksfSay = 0;
                foreach (object row in ksfler)
                {
                    string rtc = OzellikMetni(row, "TCKIMLIKNO");
                    if (string.IsNullOrEmpty(rtc)) rtc = OzellikMetni(row, "TcKimlikNo");
                    if (string.IsNullOrEmpty(rtc)) rtc = OzellikMetni(row, "TcKimlikNoEncrypted");
                    if (string.IsNullOrEmpty(tcEnc) || rtc != tcEnc) continue;
                    // ksfId is overwritten on each match, so the patient-unit filter below uses
                    // the last matched row's ID.
                    ksfId = OzellikMetni(row, "KSFID");
                    if (string.IsNullOrEmpty(ksfId)) ksfId = OzellikMetni(row, "KsfId");
                    Console.WriteLine("KOPRU_KSF_ID=" + ksfId);
                    IlkelAlanlariYaz("KOPRU_KSF", row);
                    ksfSay++;
                }
                Console.WriteLine("KOPRU_KSF_SAYISI=" + ksfSay.ToString(CultureInfo.InvariantCulture));
                var hbKsf = TabloBul(db, "HastaBirimTable", "HASTA_BIRIM", "HastaBirims");
                int hbSay = 0;
                string kid = OzellikMetni(kisi, "KisiID");
                foreach (object row in hbKsf)
                {
                    string rksf = OzellikMetni(row, "KSFID");
                    if (string.IsNullOrEmpty(rksf)) rksf = OzellikMetni(row, "KsfId");
                    string rkid = OzellikMetni(row, "KisiID");
                    if (string.IsNullOrEmpty(rkid)) rkid = OzellikMetni(row, "KisiId");
                    // A row matches on either key. Both comparisons are on the string text, so 12
                    // and 12.0 would not be equal.
                    bool eslesir = (!string.IsNullOrEmpty(ksfId) && rksf == ksfId) || (!string.IsNullOrEmpty(kid) && rkid == kid);
                    if (!eslesir) continue;
                    IlkelAlanlariYaz("KOPRU_HBKSF_" + hbSay, row);
                    hbSay++;
                }
                Console.WriteLine("KOPRU_HBKSF_SAYISI=" + hbSay.ToString(CultureInfo.InvariantCulture));
                // The property names of the first row are printed even when no row matched,
                // because the test is on table size, not on hbSay.
                if (hbKsf.Count > 0) foreach (PropertyInfo p in hbKsf[0].GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) Console.WriteLine("KOPRU_HB_PROP=" + p.Name);
                // Called inside the using block so that db is not yet disposed when the raw query
                // helper uses it.
                HamKsfVeHastaBirimYaz(db, tcEnc, tc);
            }
        }
    }
}
