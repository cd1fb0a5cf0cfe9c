// Part of the SQL Server stand-in (PostgreSQL back end): T-SQL tokenizer and batch splitter.
using System;
using System.Collections.Generic;
using System.Text;

namespace Sunucular
{
    /// <summary>
    /// Ayir cuts T-SQL text into tokens, DeyimlereBol groups them into statements, and Yaz writes
    /// them back as PostgreSQL text through each token's Cikti. Comments become blank tokens that
    /// print as a single space.
    /// </summary>
    internal enum BelirtecTuru { Bosluk, Metin, Tanimlayici, Sayi, Parametre, Global, Noktalama, Islec, Ham }

    /// <summary>One T-SQL token. <see cref="Cikti"/> is the PostgreSQL text it becomes.</summary>
    internal sealed class Belirtec
    {
        public BelirtecTuru Tur;
        /// <summary>Identifier: the name as written, without brackets/quotes. String: the content. Others: the text.</summary>
        public string Deger;
        /// <summary>Identifier written as [x] or "x".</summary>
        public bool Koseli;
        /// <summary>String written as N'...'.</summary>
        public bool Unicode;
        /// <summary>The original T-SQL text.</summary>
        public string Kaynak;

        public Belirtec(BelirtecTuru tur, string deger, string kaynak) { Tur = tur; Deger = deger; Kaynak = kaynak; }

        public static Belirtec Ham(string metin) => new Belirtec(BelirtecTuru.Ham, metin, metin);
        public static Belirtec Bosluk(string metin = " ") => new Belirtec(BelirtecTuru.Bosluk, metin, metin);

        public bool BoslukMu => Tur == BelirtecTuru.Bosluk;
        /// <summary>An unbracketed word equal (case-insensitively) to one of the given keywords.</summary>
        public bool Anahtar(params string[] kelimeler)
        {
            if (Tur != BelirtecTuru.Tanimlayici || Koseli) return false;
            foreach (var k in kelimeler) if (string.Equals(Deger, k, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public bool Nokta(string n) => (Tur == BelirtecTuru.Noktalama || Tur == BelirtecTuru.Islec) && Deger == n;
        public bool AcParantez => Tur == BelirtecTuru.Noktalama && Deger == "(";
        public bool KapaParantez => Tur == BelirtecTuru.Noktalama && Deger == ")";

        public string Cikti
        {
            get
            {
                switch (Tur)
                {
                    // Both '...' and N'...' strings are written as the same PostgreSQL literal. In
                    // SQL Server a string without N is varchar in the database's code page, where
                    // characters the code page lacks become '?'; this stub never does that.
                    case BelirtecTuru.Metin: return "'" + Deger.Replace("'", "''") + "'";
                    case BelirtecTuru.Tanimlayici: return TsqlBelirtecleri.PgTanimlayici(Deger, Koseli);
                    default: return Deger;
                }
            }
        }
        public override string ToString() => Cikti;
    }

    internal static class TsqlBelirtecleri
    {
        /// <summary>PostgreSQL reserved words that cannot be used as bare column/table names.</summary>
        private static readonly HashSet<string> PgAyrilmis = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "all","analyse","analyze","and","any","array","as","asc","asymmetric","both","case","cast","check","collate","column",
            "constraint","create","current_catalog","current_date","current_role","current_time","current_timestamp","current_user",
            "default","deferrable","desc","distinct","do","else","end","except","false","fetch","for","foreign","from","grant","group",
            "having","in","initially","intersect","into","lateral","leading","limit","localtime","localtimestamp","not","null","offset",
            "on","only","or","order","placing","primary","references","returning","select","session_user","some","symmetric","table",
            "then","to","trailing","true","union","unique","user","using","variadic","when","where","window","with",
            "authorization","binary","collation","concurrently","cross","current_schema","freeze","full","ilike","inner","is","isnull",
            "join","left","like","natural","notnull","outer","overlaps","right","similar","tablesample","verbose"
        };

        /// <summary>T-SQL identifier → PostgreSQL: plain names unquoted (PostgreSQL folds them to lower case, as the
        /// tables are created); anything else double-quoted in lower case.</summary>
        public static string PgTanimlayici(string ad, bool koseli)
        {
            if (!koseli) return ad;
            if (DuzAd(ad) && !PgAyrilmis.Contains(ad)) return ad;
            return "\"" + ad.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
        }

        public static bool DuzAd(string ad)
        {
            if (string.IsNullOrEmpty(ad)) return false;
            char c0 = ad[0];
            if (!(c0 == '_' || (c0 >= 'a' && c0 <= 'z') || (c0 >= 'A' && c0 <= 'Z'))) return false;
            foreach (char c in ad)
                if (!(c == '_' || c == '$' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return false;
            return true;
        }

        private static bool AdBasi(char c) => char.IsLetter(c) || c == '_' || c == '#';
        private static bool AdDevami(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@';

        public static List<Belirtec> Ayir(string sql)
        {
            var l = new List<Belirtec>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int bas = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < n && char.IsWhiteSpace(sql[i])) i++;
                    l.Add(Belirtec.Bosluk(sql.Substring(bas, i - bas)));
                }
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    l.Add(new Belirtec(BelirtecTuru.Bosluk, " ", sql.Substring(bas, i - bas)));
                }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int derinlik = 0;
                    while (i < n)
                    {
                        if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { derinlik++; i += 2; }
                        else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { derinlik--; i += 2; if (derinlik == 0) break; }
                        else i++;
                    }
                    l.Add(new Belirtec(BelirtecTuru.Bosluk, " ", sql.Substring(bas, i - bas)));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    bool uni = c != '\'';
                    i += uni ? 2 : 1;
                    var sb = new StringBuilder();
                    while (i < n)
                    {
                        if (sql[i] == '\'')
                        {
                            if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++; break;
                        }
                        sb.Append(sql[i]); i++;
                    }
                    l.Add(new Belirtec(BelirtecTuru.Metin, sb.ToString(), sql.Substring(bas, i - bas)) { Unicode = uni });
                }
                else if (c == '[' || c == '"')
                {
                    // A double-quoted word is always an identifier here. SQL Server reads it as a
                    // string literal when QUOTED_IDENTIFIER is OFF, a setting this tokenizer
                    // ignores.
                    char kapa = c == '[' ? ']' : '"';
                    i++;
                    var sb = new StringBuilder();
                    while (i < n)
                    {
                        if (sql[i] == kapa)
                        {
                            if (i + 1 < n && sql[i + 1] == kapa) { sb.Append(kapa); i += 2; continue; }
                            i++; break;
                        }
                        sb.Append(sql[i]); i++;
                    }
                    l.Add(new Belirtec(BelirtecTuru.Tanimlayici, sb.ToString(), sql.Substring(bas, i - bas)) { Koseli = true });
                }
                else if (c == '@')
                {
                    bool global = i + 1 < n && sql[i + 1] == '@';
                    i += global ? 2 : 1;
                    while (i < n && AdDevami(sql[i])) i++;
                    string s = sql.Substring(bas, i - bas);
                    l.Add(new Belirtec(global ? BelirtecTuru.Global : BelirtecTuru.Parametre, s, s));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                    {
                        i += 2;
                        while (i < n && Uri.IsHexDigit(sql[i])) i++;
                        string hex = sql.Substring(bas + 2, i - bas - 2);
                        l.Add(new Belirtec(BelirtecTuru.Ham, "'\\x" + hex + "'::bytea", sql.Substring(bas, i - bas)));
                        continue;
                    }
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E'))
                    {
                        int j = i + 1;
                        if (j < n && (sql[j] == '+' || sql[j] == '-')) j++;
                        if (j < n && char.IsDigit(sql[j])) { i = j; while (i < n && char.IsDigit(sql[i])) i++; }
                    }
                    string s = sql.Substring(bas, i - bas);
                    l.Add(new Belirtec(BelirtecTuru.Sayi, s, s));
                }
                else if (AdBasi(c))
                {
                    while (i < n && AdDevami(sql[i])) i++;
                    string s = sql.Substring(bas, i - bas);
                    l.Add(new Belirtec(BelirtecTuru.Tanimlayici, s, s));
                }
                else if (c == '(' || c == ')' || c == ',' || c == '.' || c == ';')
                {
                    i++;
                    l.Add(new Belirtec(BelirtecTuru.Noktalama, c.ToString(), c.ToString()));
                }
                else
                {
                    string iki = i + 1 < n ? sql.Substring(i, 2) : null;
                    string s;
                    if (iki == "<>" || iki == "!=" || iki == "<=" || iki == ">=" || iki == "||" || iki == "::") s = iki;
                    else if (iki == "!<") s = ">=";
                    else if (iki == "!>") s = "<=";
                    else if (iki == "+=" || iki == "-=" || iki == "*=" || iki == "/=") s = iki;
                    else s = c.ToString();
                    i += s.Length == 2 || iki == "!<" || iki == "!>" ? 2 : 1;
                    l.Add(new Belirtec(BelirtecTuru.Islec, s, iki == "!<" || iki == "!>" ? iki : s));
                }
            }
            return l;
        }

        /// <summary>Index of the next non-blank token at or after i, or -1.</summary>
        public static int Sonraki(List<Belirtec> l, int i)
        {
            for (; i < l.Count; i++) if (!l[i].BoslukMu) return i;
            return -1;
        }

        /// <summary>Index of the previous non-blank token at or before i, or -1.</summary>
        public static int Onceki(List<Belirtec> l, int i)
        {
            for (; i >= 0; i--) if (!l[i].BoslukMu) return i;
            return -1;
        }

        /// <summary>Index of the parenthesis that closes the one at i (which must be "("), or -1.</summary>
        public static int Kapanis(List<Belirtec> l, int i)
        {
            int d = 0;
            for (int j = i; j < l.Count; j++)
            {
                if (l[j].AcParantez) d++;
                else if (l[j].KapaParantez) { d--; if (d == 0) return j; }
            }
            return -1;
        }

        /// <summary>
        /// GO is split off as a statement of its own here. SQL Server never expects GO in a batch,
        /// because it is a separator read by client tools, and it gives an error if GO is sent as a
        /// statement.
        /// </summary>
        private static readonly string[] HerZamanYeniDeyim =
            { "INSERT", "DELETE", "DECLARE", "EXEC", "EXECUTE", "COMMIT", "ROLLBACK", "USE", "PRINT", "TRUNCATE",
              "RAISERROR", "THROW", "GO", "SAVE" };

        /// <summary>Splits a batch into statements: on ";" outside parentheses, and where a new statement keyword
        /// starts at depth 0 (T-SQL needs no separator: "SET LOCK_TIMEOUT 3000 SELECT 1").</summary>
        public static List<List<Belirtec>> DeyimlereBol(List<Belirtec> tum)
        {
            var sonuc = new List<List<Belirtec>>();
            var cari = new List<Belirtec>();
            int derinlik = 0;
            string ilk = null;             // first keyword of the current statement
            bool anaSorgu = false;          // WITH ... : main statement after the CTEs seen
            Belirtec onceki = null;         // previous non-blank token
            void Bitir()
            {
                if (cari.Exists(b => !b.BoslukMu)) sonuc.Add(cari);
                cari = new List<Belirtec>(); ilk = null; anaSorgu = false; onceki = null;
            }
            foreach (var b in tum)
            {
                if (b.BoslukMu) { cari.Add(b); continue; }
                if (derinlik == 0 && b.Nokta(";")) { Bitir(); continue; }
                if (derinlik == 0 && ilk != null && b.Tur == BelirtecTuru.Tanimlayici && !b.Koseli && !(onceki != null && onceki.Nokta(".")))
                {
                    string k = b.Deger.ToUpperInvariant();
                    bool yeni = false;
                    // After CREATE, ALTER, MERGE, DROP, GRANT, IF or WHILE, no keyword starts a
                    // new statement. So "IF @a = 1 SELECT 1 SELECT 2" stays one statement up to
                    // the next ";". In SQL Server the IF governs only SELECT 1, and SELECT 2 is a
                    // statement of its own.
                    bool ddl = ilk == "CREATE" || ilk == "ALTER" || ilk == "MERGE" || ilk == "DROP" || ilk == "GRANT" || ilk == "IF" || ilk == "WHILE";
                    if (ddl) yeni = false;
                    else if (ilk == "WITH" && !anaSorgu && (k == "SELECT" || k == "UPDATE" || k == "INSERT" || k == "DELETE" || k == "MERGE"))
                    {
                        if (onceki != null && onceki.KapaParantez) anaSorgu = true;
                    }
                    else if (k == "SELECT")
                    {
                        bool devam = onceki != null && (onceki.Anahtar("UNION", "ALL", "EXCEPT", "INTERSECT") || onceki.AcParantez);
                        if (ilk == "INSERT" && !anaSorgu) { devam = true; anaSorgu = true; }
                        yeni = !devam;
                    }
                    else if (k == "SET") yeni = ilk != "UPDATE" && !(onceki != null && onceki.Anahtar("UPDATE"));
                    else if (k == "UPDATE") yeni = !(onceki != null && onceki.Anahtar("FOR", "THEN"));
                    else if (k == "BEGIN") yeni = true;
                    else if (k == "INSERT" && ilk == "INSERT") yeni = true;
                    else if (Array.IndexOf(HerZamanYeniDeyim, k) >= 0)
                        yeni = !(k == "DELETE" && onceki != null && onceki.Anahtar("ON", "THEN"));
                    if (yeni) Bitir();
                }
                if (b.AcParantez) derinlik++;
                else if (b.KapaParantez && derinlik > 0) derinlik--;
                if (ilk == null)
                {
                    ilk = b.Tur == BelirtecTuru.Tanimlayici && !b.Koseli ? b.Deger.ToUpperInvariant() : "?";
                    if (ilk == "INSERT") anaSorgu = false;
                }
                else if (ilk == "INSERT" && (b.Anahtar("VALUES") || b.Anahtar("DEFAULT"))) anaSorgu = true;
                cari.Add(b);
                onceki = b;
            }
            Bitir();
            return sonuc;
        }

        public static string Yaz(IEnumerable<Belirtec> l)
        {
            var sb = new StringBuilder();
            Belirtec once = null;
            foreach (var b in l)
            {
                string s = b.Cikti;
                // keep adjacent words apart (e.g. after a removed token)
                if (once != null && s.Length > 0 && sb.Length > 0 && !b.BoslukMu && !once.BoslukMu)
                {
                    char a = sb[sb.Length - 1], z = s[0];
                    if ((char.IsLetterOrDigit(a) || a == '_' || a == '"' || a == '\'') && (char.IsLetterOrDigit(z) || z == '_' || z == '"' || z == '\'' || z == '$'))
                        sb.Append(' ');
                }
                sb.Append(s);
                once = b;
            }
            return sb.ToString();
        }
    }
}
