// Stand-in for SQL Server: the contract between the TDS front end (Tds/) and the PostgreSQL back end (Sql/).
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace Sunucular
{
    /// <summary>SQL Server column types the stand-in sends in COLMETADATA.</summary>
    public enum SqlTuru { Int, BigInt, SmallInt, TinyInt, Bit, Decimal, Float, Real, DateTime, NVarChar, VarBinary, UniqueIdentifier }

    public sealed class Sutun
    {
        public string Ad;
        public SqlTuru Tur;
        /// <summary>NVarChar/VarBinary: length in characters/bytes, -1 for max.</summary>
        public int Uzunluk = -1;
        /// <summary>Decimal precision and scale.</summary>
        public byte Duyarlik = 38, Olcek;
    }

    /// <summary>Rows hold int, long, short, byte, bool, decimal, double, float, DateTime, string, byte[], Guid or null.</summary>
    public sealed class SonucKumesi
    {
        public List<Sutun> Sutunlar = new List<Sutun>();
        public List<object[]> Satirlar = new List<object[]>();
    }

    /// <summary>One statement's outcome: a result set, a row count (INSERT/UPDATE/DELETE), or neither (SET, DDL).</summary>
    public sealed class KomutSonucu
    {
        public SonucKumesi Kume;
        public long? EtkilenenSatir;
    }

    public sealed class SqlParametresi
    {
        /// <summary>With its '@', as declared in sp_executesql's parameter list.</summary>
        public string Ad;
        /// <summary>The declared type text, e.g. "nvarchar(64)", "int", "datetime", "bigint", "varchar(11)".</summary>
        public string TurBildirimi;
        /// <summary>int, long, short, byte, bool, decimal, double, DateTime, string, byte[] or null (SQL NULL).</summary>
        public object Deger;
    }

    /// <summary>A SQL Server error: sent as an ERROR token with this number, class and state.</summary>
    public sealed class SqlHatasi : Exception
    {
        public readonly int Numara;
        public readonly byte Sinif;
        public SqlHatasi(int numara, string mesaj, byte sinif = 16) : base(mesaj) { Numara = numara; Sinif = sinif; }
    }

    /// <summary>One client connection's database session. Opened by PgOturum.Ac(katalog, giris).</summary>
    public interface IVeritabaniOturumu : IDisposable
    {
        /// <summary>The catalog as SQL Server reports it in ENVCHANGE, e.g. "SBHASTAKABUL".</summary>
        string Veritabani { get; }
        /// <summary>Runs one batch (several statements possible); one KomutSonucu per statement, in order. Throws SqlHatasi.</summary>
        List<KomutSonucu> Calistir(string sql, IReadOnlyList<SqlParametresi> parametreler, CancellationToken iptal);
        void IslemBaslat(IsolationLevel duzey);
        void IslemOnayla();
        void IslemGeriAl();
        bool IslemVar { get; }
    }
}
