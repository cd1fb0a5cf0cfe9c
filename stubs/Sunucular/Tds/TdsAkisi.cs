// Part of the SQL Server stand-in (TDS front end): TDS packets (reading client messages, writing split responses)
// and the token-stream writer the responses are built with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sunucular
{
    /// <summary>TDS packet types, token codes and status bits used by the stand-in.</summary>
    internal static class TdsSabit
    {
        // Packet types
        public const byte SqlToplu = 0x01, Rpc = 0x03, TabloYaniti = 0x04, Dikkat = 0x06, IslemYoneticisi = 0x0E,
            Giris7 = 0x10, OnGiris = 0x12;

        // Packet status bits
        public const byte MesajSonu = 0x01, BaglantiSifirla = 0x08, BaglantiSifirlaIslemHaric = 0x10;

        // Tokens
        public const byte ColMetadata = 0x81, Hata = 0xAA, Bilgi = 0xAB, GirisOnayi = 0xAD, Satir = 0xD1, OrtamDegisimi = 0xE3,
            Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF, DonusDurumu = 0x79;

        // DONE status bits
        public const ushort DoneDevam = 0x0001, DoneHata = 0x0002, DoneIslemde = 0x0004, DoneSayi = 0x0010, DoneDikkat = 0x0020;

        // DONE CurCmd values
        public const ushort KomutSelect = 0xC1, KomutUpdate = 0xC5;

        // ENVCHANGE types
        public const byte EnvVeritabani = 1, EnvDil = 2, EnvPaketBoyu = 4, EnvHarmanlama = 7,
            EnvIslemBasladi = 8, EnvIslemOnaylandi = 9, EnvIslemGeriAlindi = 10;

        /// <summary>Turkish_CI_AS: LCID 0x041F, IgnoreCase|IgnoreKana|IgnoreWidth, sort id 0 (code page 1254).</summary>
        public static readonly byte[] Harmanlama = { 0x1F, 0x04, 0xD0, 0x00, 0x00 };

        public const string SunucuAdi = "HASTAKABUL\\SQLEXPRESS";
    }

    /// <summary>One client message: the packets up to EOM joined.</summary>
    internal sealed class TdsMesaji
    {
        public byte Tur;
        /// <summary>Status byte of the first packet (RESETCONNECTION bits live there).</summary>
        public byte Durum;
        public byte[] Veri;
    }

    /// <summary>Reads and writes TDS packets on one connection.</summary>
    internal sealed class TdsPaketAkisi
    {
        private readonly Stream akis;
        private readonly byte[] baslik = new byte[8];
        public ushort Spid;
        /// <summary>Negotiated packet size, header included.</summary>
        public int PaketBoyu = 4096;

        public TdsPaketAkisi(Stream akis, ushort spid) { this.akis = akis; Spid = spid; }

        /// <summary>Reads one whole message; null when the client has closed the connection.</summary>
        public TdsMesaji MesajOku()
        {
            TdsMesaji mesaj = null;
            var govde = new MemoryStream();
            while (true)
            {
                if (!TamOku(baslik, 0, 8)) return null;
                int uzunluk = (baslik[2] << 8) | baslik[3];
                if (uzunluk < 8) throw new IOException("Geçersiz TDS paket uzunluğu " + uzunluk);
                if (mesaj == null) mesaj = new TdsMesaji { Tur = baslik[0], Durum = baslik[1] };
                var parca = new byte[uzunluk - 8];
                if (!TamOku(parca, 0, parca.Length)) return null;
                govde.Write(parca, 0, parca.Length);
                if ((baslik[1] & TdsSabit.MesajSonu) != 0) break;
            }
            mesaj.Veri = govde.ToArray();
            return mesaj;
        }

        private bool TamOku(byte[] tampon, int konum, int sayi)
        {
            int okunan = 0;
            while (okunan < sayi)
            {
                int n = akis.Read(tampon, konum + okunan, sayi - okunan);
                if (n <= 0) return false;
                okunan += n;
            }
            return true;
        }

        /// <summary>Packet number of the next packet; a message left open by <see cref="ParcaYaz"/> continues from it.</summary>
        private int paketNo = 1;

        /// <summary>True while a message has been started with <see cref="ParcaYaz"/> and not yet ended.</summary>
        public bool MesajAcik => paketNo != 1;

        /// <summary>Writes one packet of a message without EOM (the message goes on with later writes).</summary>
        public void ParcaYaz(byte tur, byte[] veri)
        {
            PaketleriYaz(tur, veri, false);
        }

        /// <summary>Writes (the rest of) a message, split into packets of the negotiated size, EOM on the last.</summary>
        public void MesajYaz(byte tur, byte[] veri)
        {
            PaketleriYaz(tur, veri, true);
        }

        private void PaketleriYaz(byte tur, byte[] veri, bool sonuncu)
        {
            int yukBoyu = Math.Max(PaketBoyu - 8, 64);
            int paketSayisi = Math.Max(1, (veri.Length + yukBoyu - 1) / yukBoyu);
            var cikti = new byte[veri.Length + paketSayisi * 8];
            int k = 0, konum = 0;
            for (int i = 0; i < paketSayisi; i++)
            {
                int boy = Math.Min(yukBoyu, veri.Length - konum);
                bool son = sonuncu && i == paketSayisi - 1;
                cikti[k++] = tur;
                cikti[k++] = son ? TdsSabit.MesajSonu : (byte)0;
                cikti[k++] = (byte)((boy + 8) >> 8);
                cikti[k++] = (byte)(boy + 8);
                cikti[k++] = (byte)(Spid >> 8);
                cikti[k++] = (byte)Spid;
                cikti[k++] = (byte)(paketNo & 0xFF);
                cikti[k++] = 0;
                paketNo++;
                Buffer.BlockCopy(veri, konum, cikti, k, boy);
                k += boy;
                konum += boy;
            }
            if (sonuncu) paketNo = 1;
            akis.Write(cikti, 0, k);
            akis.Flush();
        }
    }

    /// <summary>
    /// Builds a token stream. DONE tokens are held back until the next token is written, so that every DONE but the
    /// last gets DONE_MORE and the last one goes out without it (<see cref="Bitir"/>).
    /// </summary>
    internal sealed class TdsYazici
    {
        private readonly MemoryStream ms = new MemoryStream();
        private bool bekleyenDoneVar;
        private byte bekleyenToken;
        private ushort bekleyenDurum, bekleyenKomut;
        private long bekleyenSayi;

        public long Uzunluk => ms.Length;

        // ---- primitive writes (little endian) ----
        public void Bayt(byte b) => ms.WriteByte(b);
        public void U16(int v) { ms.WriteByte((byte)v); ms.WriteByte((byte)(v >> 8)); }
        public void I32(int v) { U16(v & 0xFFFF); U16((v >> 16) & 0xFFFF); }
        public void U32(uint v) => I32(unchecked((int)v));
        public void I64(long v) { I32((int)(v & 0xFFFFFFFF)); I32((int)(v >> 32)); }
        public void Baytlar(byte[] b) => ms.Write(b, 0, b.Length);
        public void Baytlar(byte[] b, int konum, int sayi) => ms.Write(b, konum, sayi);

        /// <summary>B_VARCHAR: 1-byte character count, UTF-16LE.</summary>
        public void BVarchar(string s)
        {
            s ??= "";
            if (s.Length > 255) s = s.Substring(0, 255);
            Bayt((byte)s.Length);
            Baytlar(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>US_VARCHAR: 2-byte character count, UTF-16LE.</summary>
        public void UsVarchar(string s)
        {
            s ??= "";
            if (s.Length > 65535) s = s.Substring(0, 65535);
            U16(s.Length);
            Baytlar(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>Writes a held DONE (with DONE_MORE) before any other token.</summary>
        public void TokenBaslat()
        {
            if (!bekleyenDoneVar) return;
            bekleyenDoneVar = false;
            DoneYaz(bekleyenToken, (ushort)(bekleyenDurum | TdsSabit.DoneDevam), bekleyenKomut, bekleyenSayi);
        }

        private void DoneYaz(byte token, ushort durum, ushort komut, long sayi)
        {
            Bayt(token);
            U16(durum);
            U16(komut);
            I64(sayi);
        }

        /// <summary>DONE / DONEPROC / DONEINPROC; held back until it is known whether more follows.</summary>
        public void Done(byte token, ushort durum, ushort komut, long sayi)
        {
            TokenBaslat();
            bekleyenDoneVar = true;
            bekleyenToken = token;
            bekleyenDurum = durum;
            bekleyenKomut = komut;
            bekleyenSayi = sayi;
        }

        public bool DoneBekliyor => bekleyenDoneVar;

        /// <summary>Ends the stream: the held DONE goes out without DONE_MORE (a plain DONE if none is held).</summary>
        public byte[] Bitir()
        {
            if (bekleyenDoneVar)
            {
                bekleyenDoneVar = false;
                DoneYaz(bekleyenToken, (ushort)(bekleyenDurum & ~TdsSabit.DoneDevam), bekleyenKomut, bekleyenSayi);
            }
            return ms.ToArray();
        }

        /// <summary>Writes tokens just before the held final DONE (e.g. an ENVCHANGE that must precede it).</summary>
        public void DoneOncesineYaz(Action<TdsYazici> yaz)
        {
            bool vardi = bekleyenDoneVar;
            bekleyenDoneVar = false;
            yaz(this);
            bekleyenDoneVar = vardi;
        }

        // ---- tokens ----
        public void OrtamDegisimi(byte tur, string yeni, string eski)
        {
            TokenBaslat();
            var govde = new TdsYazici();
            govde.Bayt(tur);
            govde.BVarchar(yeni);
            govde.BVarchar(eski);
            var b = govde.Bitir();
            Bayt(TdsSabit.OrtamDegisimi);
            U16(b.Length);
            Baytlar(b);
        }

        public void OrtamDegisimiBaytlar(byte tur, byte[] yeni, byte[] eski)
        {
            TokenBaslat();
            yeni ??= Array.Empty<byte>();
            eski ??= Array.Empty<byte>();
            Bayt(TdsSabit.OrtamDegisimi);
            U16(1 + 1 + yeni.Length + 1 + eski.Length);
            Bayt(tur);
            Bayt((byte)yeni.Length);
            Baytlar(yeni);
            Bayt((byte)eski.Length);
            Baytlar(eski);
        }

        /// <summary>LOGINACK: interface SQL (1), TDS 7.4, "Microsoft SQL Server" 15.0.2000.</summary>
        public void GirisOnayi()
        {
            TokenBaslat();
            const string program = "Microsoft SQL Server";
            Bayt(TdsSabit.GirisOnayi);
            U16(1 + 4 + 1 + program.Length * 2 + 4);
            Bayt(1);
            Bayt(0x74); Bayt(0x00); Bayt(0x00); Bayt(0x04);   // TDS version, network byte order
            BVarchar(program);
            Bayt(15); Bayt(0); Bayt(2000 >> 8); Bayt(2000 & 0xFF);
        }

        /// <summary>ERROR (0xAA) or INFO (0xAB).</summary>
        public void Hata(int numara, byte durum, byte sinif, string mesaj, bool bilgi = false)
        {
            TokenBaslat();
            mesaj ??= "";
            if (mesaj.Length > 4000) mesaj = mesaj.Substring(0, 4000);
            var govde = new TdsYazici();
            govde.I32(numara);
            govde.Bayt(durum);
            govde.Bayt(sinif);
            govde.UsVarchar(mesaj);
            govde.BVarchar(TdsSabit.SunucuAdi);
            govde.BVarchar("");
            govde.I32(1);
            var b = govde.Bitir();
            Bayt(bilgi ? TdsSabit.Bilgi : TdsSabit.Hata);
            U16(b.Length);
            Baytlar(b);
        }

        public void DonusDurumu(int deger)
        {
            TokenBaslat();
            Bayt(TdsSabit.DonusDurumu);
            I32(deger);
        }
    }
}
