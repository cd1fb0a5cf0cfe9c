// Stand-in for MELIS.dll, the lab-service (MELIS) client the old application ships. The program only reflects over
// it (request/result shapes, call graph), so the client is small: it posts the request as JSON to the configured
// service address and reads the answer back.
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;

namespace MELIS
{
    public class MelisWebService
    {
        /// <summary>The MELIS service root; the old application sets it from its parameters.</summary>
        public string ServisAdresi { get; set; }

        public HastaGecmisTetkikListe HastaGecmisZiyaretleriniGetir(HastaGecmisZiyaretleriniGetirTalep talep) =>
            Cagir<HastaGecmisTetkikListe>("HastaGecmisZiyaretleriniGetir", talep);

        public TetkikSonuc TektikSonucGetir(TetkikSonucGetirTalep talep) => Cagir<TetkikSonuc>("TetkikSonucGetir", talep);

        public HastaGecmisTetkikListe HastaTetkikGecmisiGetir(HastaTetkikGecmisiGetirTalep talep) =>
            Cagir<HastaGecmisTetkikListe>("HastaTetkikGecmisiGetir", talep);

        public List<TetkikGecmisSonuc> TetkikinGecmisSonuclariniGetir(TetkikinGecmisSonuclariniGetirTalep talep) =>
            Cagir<List<TetkikGecmisSonuc>>("TetkikinGecmisSonuclariniGetir", talep);

        private T Cagir<T>(string islem, object talep)
        {
            if (string.IsNullOrWhiteSpace(ServisAdresi)) throw new InvalidOperationException("MELIS servis adresi tanımlı değil.");
            JavaScriptSerializer json = new JavaScriptSerializer();
            using (WebClient istemci = new WebClient())
            {
                istemci.Headers[HttpRequestHeader.ContentType] = "application/json";
                return json.Deserialize<T>(istemci.UploadString(ServisAdresi.TrimEnd('/') + "/" + islem, json.Serialize(talep)));
            }
        }
    }

    public class ServisDurumBilgi { public bool Basarili { get; set; } public string Mesaj { get; set; } }
    public class KayitNoBilgi { public string KayitNo { get; set; } public string BarkodNo { get; set; } }
    public class TetkikSonucuOnaylayan { public string AdSoyad { get; set; } public DateTime? OnayTarihi { get; set; } }

    public class TetkikSonuc
    {
        public ServisDurumBilgi Durum { get; set; }
        public KayitNoBilgi KayitNo { get; set; }
        public string TetkikKodu { get; set; }
        public string TetkikAdi { get; set; }
        public string Sonuc { get; set; }
        public string Birim { get; set; }
        public string ReferansAraligi { get; set; }
        public DateTime? NumuneTarihi { get; set; }
        public DateTime? SonucTarihi { get; set; }
        public TetkikSonucuOnaylayan Onaylayan { get; set; }
    }

    public class TetkikGecmisSonuc { public string TetkikKodu { get; set; } public string Sonuc { get; set; } public DateTime? SonucTarihi { get; set; } }

    public class HastaGecmisTetkikListe
    {
        public ServisDurumBilgi Durum { get; set; }
        public List<KayitNoBilgi> Ziyaretler { get; set; }
        public List<TetkikSonuc> Tetkikler { get; set; }
    }

    public class TetkikSonucGetirTalep { public string KurumKodu { get; set; } public string KayitNo { get; set; } public string TcKimlikNo { get; set; } }
    public class HastaGecmisZiyaretleriniGetirTalep { public string KurumKodu { get; set; } public string TcKimlikNo { get; set; } public DateTime BaslangicTarihi { get; set; } public DateTime BitisTarihi { get; set; } }
    public class HastaTetkikGecmisiGetirTalep { public string KurumKodu { get; set; } public string TcKimlikNo { get; set; } public string TetkikKodu { get; set; } }
    public class TetkikinGecmisSonuclariniGetirTalep { public string KurumKodu { get; set; } public string TcKimlikNo { get; set; } public string TetkikKodu { get; set; } public int AySayisi { get; set; } }
}
