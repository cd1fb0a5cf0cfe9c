// Part of the SQL Server stand-in (TDS front end): parsing what the client sends: LOGIN7, SQL batches, RPC requests
// (sp_executesql with its TYPE_INFO-typed parameter values) and transaction-manager requests.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Sunucular
{
    /// <summary>A cursor over one message's bytes (little endian unless said otherwise).</summary>
    internal sealed class TdsOkuyucu
    {
        private readonly byte[] veri;
        public int Konum;

        public TdsOkuyucu(byte[] veri, int konum = 0) { this.veri = veri; Konum = konum; }

        public int Kalan => veri.Length - Konum;
        public byte[] Veri => veri;

        private void Gerek(int n)
        {
            if (n < 0 || Konum + n > veri.Length)
                throw new SqlHatasi(8009, "The incoming tabular data stream (TDS) protocol stream is incorrect. The stream ended unexpectedly.");
        }

        public byte Bayt() { Gerek(1); return veri[Konum++]; }
        public byte Bak() { Gerek(1); return veri[Konum]; }
        public ushort U16() { Gerek(2); var v = (ushort)(veri[Konum] | (veri[Konum + 1] << 8)); Konum += 2; return v; }
        public int I32() { Gerek(4); int v = BitConverter.ToInt32(veri, Konum); Konum += 4; return v; }
        public uint U32() => unchecked((uint)I32());
        public long I64() { Gerek(8); long v = BitConverter.ToInt64(veri, Konum); Konum += 8; return v; }
        public byte[] Baytlar(int n) { Gerek(n); var b = new byte[n]; Buffer.BlockCopy(veri, Konum, b, 0, n); Konum += n; return b; }
        public void Atla(int n) { Gerek(n); Konum += n; }

        public string BVarchar() { int n = Bayt(); return Encoding.Unicode.GetString(Baytlar(n * 2)); }
        public string UsVarchar() { int n = U16(); return Encoding.Unicode.GetString(Baytlar(n * 2)); }

        /// <summary>Skips ALL_HEADERS (TDS 7.2+: a DWORD total length that counts itself) when it is there.</summary>
        public void TumBasliklariAtla()
        {
            if (Kalan < 4) return;
            uint toplam = BitConverter.ToUInt32(veri, Konum);
            if (toplam >= 4 && toplam <= Kalan && (toplam == 4 || toplam >= 4 + 6))
            {
                if (toplam > 4)
                {
                    uint ilkBaslik = BitConverter.ToUInt32(veri, Konum + 4);
                    if (ilkBaslik < 6 || ilkBaslik > toplam - 4) return;
                }
                Konum += (int)toplam;
            }
        }
    }

    /// <summary>What LOGIN7 carried that the stand-in uses.</summary>
    internal sealed class TdsGirisBilgisi
    {
        public string Kullanici = "", Veritabani = "", Uygulama = "", Istemci = "";
        public bool Butunlesik;
        public int PaketBoyu;
        public uint TdsSurumu;
    }

    /// <summary>One RPC in a request.</summary>
    internal sealed class TdsRpcCagrisi
    {
        public string Ad;
        public ushort YordamNo;
        public List<TdsRpcParametresi> Parametreler = new List<TdsRpcParametresi>();
    }

    internal sealed class TdsRpcParametresi
    {
        public string Ad;
        public byte Durum;
        public object Deger;
        /// <summary>The T-SQL type the TYPE_INFO describes, e.g. "nvarchar(64)"; used when no declaration names it.</summary>
        public string TurAdi;
    }

    internal sealed class TdsIslemIstegi
    {
        public ushort Tur;
        public IsolationLevel Duzey = IsolationLevel.ReadCommitted;
        public string Ad = "";
        public bool YeniIslemBaslat;
        public IsolationLevel YeniDuzey = IsolationLevel.ReadCommitted;
    }

    internal static class TdsIstekleri
    {
        static TdsIstekleri()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // ---------------- LOGIN7 ----------------
        public static TdsGirisBilgisi Giris7Coz(byte[] v)
        {
            var g = new TdsGirisBilgisi();
            if (v.Length < 94) throw new SqlHatasi(18456, "Login failed. The login packet is malformed.", 14);
            g.TdsSurumu = BitConverter.ToUInt32(v, 4);
            g.PaketBoyu = BitConverter.ToInt32(v, 8);
            byte secenek2 = v[25];
            string Alan(int konum)
            {
                int ofset = BitConverter.ToUInt16(v, konum), uzunluk = BitConverter.ToUInt16(v, konum + 2);
                if (uzunluk == 0 || ofset + uzunluk * 2 > v.Length) return "";
                return Encoding.Unicode.GetString(v, ofset, uzunluk * 2);
            }
            g.Istemci = Alan(36);
            g.Kullanici = Alan(40);
            g.Uygulama = Alan(48);
            g.Veritabani = Alan(68);
            int sspiBoyu = BitConverter.ToUInt16(v, 80);
            if (sspiBoyu == 0xFFFF && v.Length >= 94) sspiBoyu = BitConverter.ToInt32(v, 90);
            g.Butunlesik = (secenek2 & 0x80) != 0 || sspiBoyu > 0;
            return g;
        }

        // ---------------- SQL batch ----------------
        public static string TopluMetin(byte[] v)
        {
            var o = new TdsOkuyucu(v);
            o.TumBasliklariAtla();
            int n = o.Kalan & ~1;
            return Encoding.Unicode.GetString(v, o.Konum, n);
        }

        // ---------------- Transaction manager ----------------
        public static TdsIslemIstegi IslemCoz(byte[] v)
        {
            var o = new TdsOkuyucu(v);
            o.TumBasliklariAtla();
            var i = new TdsIslemIstegi { Tur = o.U16() };
            switch (i.Tur)
            {
                case 5:     // TM_BEGIN_XACT
                    if (o.Kalan > 0) i.Duzey = DuzeyCoz(o.Bayt());
                    if (o.Kalan > 0) i.Ad = o.BVarchar();
                    break;
                case 7:     // TM_COMMIT_XACT
                case 8:     // TM_ROLLBACK_XACT
                    if (o.Kalan > 0) i.Ad = o.BVarchar();
                    if (o.Kalan > 0 && (o.Bayt() & 0x01) != 0)
                    {
                        i.YeniIslemBaslat = true;
                        if (o.Kalan > 0) i.YeniDuzey = DuzeyCoz(o.Bayt());
                        // The name of the transaction to begin after the commit or rollback is
                        // read only to step past it, then discarded. YeniIslemBaslat carries no
                        // name, whereas SQL Server starts the new transaction under the name the
                        // client sent.
                        if (o.Kalan > 0) o.BVarchar();
                    }
                    break;
            }
            return i;
        }

        private static IsolationLevel DuzeyCoz(byte b)
        {
            switch (b)
            {
                case 1: return IsolationLevel.ReadUncommitted;
                case 3: return IsolationLevel.RepeatableRead;
                case 4: return IsolationLevel.Serializable;
                case 5: return IsolationLevel.Snapshot;
                // A level byte of 0 means "keep the session's current isolation level", but this
                // stub maps it to ReadCommitted, the same as 2. The parsed request therefore
                // reports ReadCommitted, whereas SQL Server leaves the session's existing level
                // unchanged.
                default: return IsolationLevel.ReadCommitted;   // 0 (no change) and 2
            }
        }

        // ---------------- RPC ----------------
        public static List<TdsRpcCagrisi> RpcCoz(byte[] v)
        {
            var o = new TdsOkuyucu(v);
            o.TumBasliklariAtla();
            var liste = new List<TdsRpcCagrisi>();
            while (o.Kalan > 0)
            {
                var c = new TdsRpcCagrisi();
                int adBoyu = o.U16();
                if (adBoyu == 0xFFFF) c.YordamNo = o.U16();
                else c.Ad = Encoding.Unicode.GetString(o.Baytlar(adBoyu * 2));
                // The RPC option flags (such as with-recompile and no-metadata) are read and
                // thrown away, so no call records them. SQL Server acts on these flags.
                o.U16();    // option flags
                while (o.Kalan > 0)
                {
                    byte b = o.Bak();
                    if (b == 0x80 || b == 0xFF || b == 0xFE) { o.Bayt(); break; }   // next RPC in the batch
                    c.Parametreler.Add(ParametreOku(o, c.Parametreler.Count + 1));
                }
                liste.Add(c);
            }
            return liste;
        }

        private static TdsRpcParametresi ParametreOku(TdsOkuyucu o, int sira)
        {
            var p = new TdsRpcParametresi { Ad = o.BVarchar(), Durum = o.Bayt() };
            byte tur = o.Bayt();
            switch (tur)
            {
                // fixed-length types: no length in TYPE_INFO or in the value
                case 0x1F: p.TurAdi = "int"; p.Deger = null; break;
                case 0x30: p.TurAdi = "tinyint"; p.Deger = o.Bayt(); break;
                case 0x32: p.TurAdi = "bit"; p.Deger = o.Bayt() != 0; break;
                case 0x34: p.TurAdi = "smallint"; p.Deger = (short)o.U16(); break;
                case 0x38: p.TurAdi = "int"; p.Deger = o.I32(); break;
                case 0x7F: p.TurAdi = "bigint"; p.Deger = o.I64(); break;
                case 0x3B: p.TurAdi = "real"; p.Deger = (double)BitConverter.ToSingle(o.Baytlar(4), 0); break;
                case 0x3E: p.TurAdi = "float"; p.Deger = BitConverter.ToDouble(o.Baytlar(8), 0); break;
                case 0x3D: p.TurAdi = "datetime"; p.Deger = TarihSaatCoz(o.I32(), o.U32()); break;
                case 0x3A: p.TurAdi = "smalldatetime"; p.Deger = KisaTarihCoz(o.U16(), o.U16()); break;
                case 0x3C: p.TurAdi = "money"; p.Deger = ParaCoz(o, 8); break;
                case 0x7A: p.TurAdi = "smallmoney"; p.Deger = ParaCoz(o, 4); break;

                // BYTELEN types
                case 0x26:
                {
                    int boy = o.Bayt();
                    p.TurAdi = boy == 1 ? "tinyint" : boy == 2 ? "smallint" : boy == 8 ? "bigint" : "int";
                    int n = o.Bayt();
                    p.Deger = n switch
                    {
                        0 => null,
                        1 => (object)o.Bayt(),
                        2 => (short)o.U16(),
                        4 => o.I32(),
                        8 => o.I64(),
                        _ => throw ProtokolHatasi(sira, tur)
                    };
                    break;
                }
                case 0x68:
                {
                    o.Bayt();
                    p.TurAdi = "bit";
                    int n = o.Bayt();
                    p.Deger = n == 0 ? null : (object)(o.Baytlar(n)[0] != 0);
                    break;
                }
                case 0x6D:
                {
                    int boy = o.Bayt();
                    p.TurAdi = boy == 4 ? "real" : "float";
                    int n = o.Bayt();
                    p.Deger = n == 0 ? null : n == 4 ? (object)(double)BitConverter.ToSingle(o.Baytlar(4), 0) : BitConverter.ToDouble(o.Baytlar(8), 0);
                    break;
                }
                case 0x6E:
                {
                    int boy = o.Bayt();
                    p.TurAdi = boy == 4 ? "smallmoney" : "money";
                    int n = o.Bayt();
                    p.Deger = n == 0 ? null : (object)ParaCoz(o, n);
                    break;
                }
                case 0x6F:
                {
                    int boy = o.Bayt();
                    p.TurAdi = boy == 4 ? "smalldatetime" : "datetime";
                    int n = o.Bayt();
                    if (n == 0) p.Deger = null;
                    else if (n == 4) p.Deger = KisaTarihCoz(o.U16(), o.U16());
                    else p.Deger = TarihSaatCoz(o.I32(), o.U32());
                    break;
                }
                case 0x6A:
                case 0x6C:
                case 0x37:
                case 0x3F:
                {
                    o.Bayt();
                    byte duyarlik = o.Bayt(), olcek = o.Bayt();
                    p.TurAdi = "decimal(" + duyarlik + "," + olcek + ")";
                    int n = o.Bayt();
                    p.Deger = n == 0 ? null : (object)DecimalCoz(o, n, olcek);
                    break;
                }
                case 0x24:
                {
                    o.Bayt();
                    p.TurAdi = "uniqueidentifier";
                    int n = o.Bayt();
                    p.Deger = n == 0 ? null : (object)new Guid(o.Baytlar(16));
                    break;
                }
                case 0x28:
                {
                    p.TurAdi = "date";
                    int n = o.Bayt();
                    p.Deger = n == 0 ? null : (object)new DateTime(1, 1, 1).AddDays(Ucbayt(o));
                    break;
                }
                case 0x29:
                {
                    byte olcek = o.Bayt();
                    p.TurAdi = "time(" + olcek + ")";
                    int n = o.Bayt();
                    p.Deger = n == 0 ? null : (object)new TimeSpan(ZamanCoz(o, n, olcek));
                    break;
                }
                case 0x2A:
                {
                    byte olcek = o.Bayt();
                    p.TurAdi = "datetime2(" + olcek + ")";
                    int n = o.Bayt();
                    if (n == 0) { p.Deger = null; break; }
                    long zaman = ZamanCoz(o, n - 3, olcek);
                    p.Deger = new DateTime(1, 1, 1).AddDays(Ucbayt(o)).AddTicks(zaman);
                    break;
                }
                case 0x2B:
                {
                    byte olcek = o.Bayt();
                    p.TurAdi = "datetimeoffset(" + olcek + ")";
                    int n = o.Bayt();
                    if (n == 0) { p.Deger = null; break; }
                    long zaman = ZamanCoz(o, n - 5, olcek);
                    var utc = new DateTime(1, 1, 1).AddDays(Ucbayt(o)).AddTicks(zaman);
                    short dakika = (short)o.U16();
                    // The offset minutes are added to the UTC value and then dropped. The result
                    // is a plain DateTime holding the local wall-clock time without any offset,
                    // whereas SQL Server keeps a datetimeoffset that carries both the time and its
                    // offset.
                    p.Deger = utc.AddMinutes(dakika);   // wall-clock time at the given offset
                    break;
                }

                // USHORTLEN types (PLP when the max length is 0xFFFF)
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                case 0xA5:
                case 0xAD:
                {
                    int enBoy = o.U16();
                    bool karakter = tur == 0xE7 || tur == 0xEF || tur == 0xA7 || tur == 0xAF;
                    bool unicode = tur == 0xE7 || tur == 0xEF;
                    byte[] harmanlama = karakter ? o.Baytlar(5) : null;
                    string ad = tur switch { 0xE7 => "nvarchar", 0xEF => "nchar", 0xA7 => "varchar", 0xAF => "char", 0xA5 => "varbinary", _ => "binary" };
                    p.TurAdi = ad + "(" + (enBoy == 0xFFFF ? "max" : (unicode ? Math.Max(1, enBoy / 2) : Math.Max(1, enBoy)).ToString(CultureInfo.InvariantCulture)) + ")";
                    byte[] b = enBoy == 0xFFFF ? PlpOku(o) : UsBaytlar(o);
                    p.Deger = b == null ? null : !karakter ? b : unicode ? Encoding.Unicode.GetString(b) : (object)KodSayfasi(harmanlama).GetString(b);
                    break;
                }

                // LONGLEN types: TEXT, NTEXT, IMAGE
                case 0x23:
                case 0x63:
                case 0x22:
                {
                    o.I32();
                    byte[] harmanlama = tur != 0x22 ? o.Baytlar(5) : null;
                    p.TurAdi = tur == 0x23 ? "text" : tur == 0x63 ? "ntext" : "image";
                    int n = o.I32();
                    if (n == -1) { p.Deger = null; break; }
                    byte[] b = o.Baytlar(n);
                    p.Deger = tur == 0x63 ? Encoding.Unicode.GetString(b) : tur == 0x23 ? KodSayfasi(harmanlama).GetString(b) : (object)b;
                    break;
                }
                default:
                    throw ProtokolHatasi(sira, tur);
            }
            return p;
        }

        private static SqlHatasi ProtokolHatasi(int sira, byte tur) =>
            new SqlHatasi(8009, string.Format(CultureInfo.InvariantCulture,
                "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter {0}: Data type 0x{1:X2} is unknown.", sira, tur));

        private static byte[] UsBaytlar(TdsOkuyucu o)
        {
            int n = o.U16();
            return n == 0xFFFF ? null : o.Baytlar(n);
        }

        private static byte[] PlpOku(TdsOkuyucu o)
        {
            ulong toplam = unchecked((ulong)o.I64());
            if (toplam == 0xFFFFFFFFFFFFFFFF) return null;
            var ms = new System.IO.MemoryStream();
            while (true)
            {
                int parca = o.I32();
                if (parca == 0) break;
                ms.Write(o.Veri, o.Konum, parca);
                o.Atla(parca);
            }
            return ms.ToArray();
        }

        private static int Ucbayt(TdsOkuyucu o)
        {
            byte a = o.Bayt(), b = o.Bayt(), c = o.Bayt();
            return a | (b << 8) | (c << 16);
        }

        /// <summary>TIME part: an unsigned integer of n bytes counting 10^-scale seconds; returns .NET ticks.</summary>
        private static long ZamanCoz(TdsOkuyucu o, int n, byte olcek)
        {
            long deger = 0;
            for (int i = 0; i < n; i++) deger |= (long)o.Bayt() << (8 * i);
            for (int i = olcek; i < 7; i++) deger *= 10;
            return deger;
        }

        /// <summary>DATETIME on the wire → the DateTime SqlDateTime would give (milliseconds rounded).</summary>
        public static DateTime TarihSaatCoz(int gun, uint tik)
        {
            long ms = (long)(tik * 10.0 / 3.0 + 0.5);
            return new DateTime(1900, 1, 1).AddDays(gun).AddTicks(ms * TimeSpan.TicksPerMillisecond);
        }

        private static DateTime KisaTarihCoz(ushort gun, ushort dakika) => new DateTime(1900, 1, 1).AddDays(gun).AddMinutes(dakika);

        private static decimal ParaCoz(TdsOkuyucu o, int n)
        {
            long deger;
            if (n == 4) deger = o.I32();
            else
            {
                long yuksek = o.I32();
                long dusuk = o.U32();
                deger = (yuksek << 32) | dusuk;
            }
            return deger / 10000m;
        }

        private static object DecimalCoz(TdsOkuyucu o, int n, byte olcek)
        {
            bool pozitif = o.Bayt() != 0;
            byte[] b = o.Baytlar(n - 1);
            var ham = new byte[b.Length + 1];
            Buffer.BlockCopy(b, 0, ham, 0, b.Length);
            var mantis = new BigInteger(ham);
            if (!pozitif) mantis = -mantis;
            if (BigInteger.Abs(mantis) < (BigInteger.One << 96) && olcek <= 28)
            {
                var abs = BigInteger.Abs(mantis);
                int lo = (int)(uint)(abs & 0xFFFFFFFF), mid = (int)(uint)((abs >> 32) & 0xFFFFFFFF), hi = (int)(uint)((abs >> 64) & 0xFFFFFFFF);
                return new decimal(lo, mid, hi, mantis.Sign < 0, olcek);
            }
            // A mantissa of 96 bits or more, or a scale above 28, comes back as a double rather
            // than a decimal. For example, a decimal(38,0) value with 30 significant digits keeps
            // only about 15 to 17 of them here, while SQL Server stores all 38 digits exactly.
            return (double)mantis / Math.Pow(10, olcek);
        }

        /// <summary>The code page of a 5-byte collation (for varchar/text parameter values).</summary>
        public static Encoding KodSayfasi(byte[] harmanlama)
        {
            int kodSayfasi = 1252;
            if (harmanlama != null && harmanlama.Length == 5)
            {
                int lcid = harmanlama[0] | (harmanlama[1] << 8) | ((harmanlama[2] & 0x0F) << 16);
                byte siralama = harmanlama[4];
                if (siralama != 0) kodSayfasi = SiralamaKodSayfasi(siralama);
                else if (lcid == 0x041F || lcid == 0x042C) kodSayfasi = 1254;
                else
                {
                    try { kodSayfasi = CultureInfo.GetCultureInfo(lcid).TextInfo.ANSICodePage; }
                    catch (Exception) { kodSayfasi = 1252; }
                    if (kodSayfasi <= 0) kodSayfasi = 1252;
                }
            }
            try { return Encoding.GetEncoding(kodSayfasi); }
            catch (Exception) { return Encoding.Latin1; }
        }

        private static int SiralamaKodSayfasi(byte s)
        {
            if (s >= 30 && s <= 34) return 437;
            if (s >= 40 && s <= 61) return 850;
            if (s >= 71 && s <= 80) return 1250;
            if (s >= 104 && s <= 108) return 1251;
            if (s >= 112 && s <= 114) return 1253;
            if (s >= 120 && s <= 124) return 1250;
            if (s >= 128 && s <= 130) return 1254;   // SQL_Latin1_General_CP1254 variants (approximate)
            return 1252;
        }

        // ---------------- sp_executesql declarations ----------------
        /// <summary>"@tc nvarchar(64),@id int" → {"@tc": "nvarchar(64)", "@id": "int"} (names compared case-insensitively).</summary>
        public static List<KeyValuePair<string, string>> BildirimCoz(string bildirim)
        {
            var liste = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrWhiteSpace(bildirim)) return liste;
            var parcalar = new List<string>();
            int derinlik = 0, bas = 0;
            bool tirnak = false;
            for (int i = 0; i < bildirim.Length; i++)
            {
                char c = bildirim[i];
                if (c == '\'') tirnak = !tirnak;
                else if (tirnak) continue;
                else if (c == '(') derinlik++;
                else if (c == ')') derinlik--;
                else if (c == ',' && derinlik == 0)
                {
                    parcalar.Add(bildirim.Substring(bas, i - bas));
                    bas = i + 1;
                }
            }
            parcalar.Add(bildirim.Substring(bas));
            foreach (var ham in parcalar)
            {
                string p = ham.Trim();
                if (p.Length == 0) continue;
                int bosluk = 0;
                while (bosluk < p.Length && !char.IsWhiteSpace(p[bosluk])) bosluk++;
                string ad = p.Substring(0, bosluk);
                string tur = p.Substring(bosluk).Trim();
                if (tur.StartsWith("as ", StringComparison.OrdinalIgnoreCase)) tur = tur.Substring(3).Trim();
                foreach (var ek in new[] { " output", " out", " readonly" })
                    if (tur.EndsWith(ek, StringComparison.OrdinalIgnoreCase)) tur = tur.Substring(0, tur.Length - ek.Length).TrimEnd();
                int esit = tur.IndexOf('=');
                if (esit >= 0) tur = tur.Substring(0, esit).TrimEnd();
                liste.Add(new KeyValuePair<string, string>(ad, tur));
            }
            return liste;
        }
    }
}
