// Stand-in for the installed HastaKabul API assembly (HastaKabulAPI.dll): the KPS response types.
// All members are public instance properties, because the program reads them by reflection.

namespace HastaKabulAPI
{
    public class HataBilgisi
    {
        public int? Kod { get; set; }
        public string Aciklama { get; set; }
    }

    public class KPSSorguSonucu
    {
        public HataBilgisi HataBilgisi { get; set; }
        public KisiKutukleri Sonuc { get; set; }
    }

    public class KisiKutukleri
    {
        public KisiKutugu TCVatandasiKisiKutukleri { get; set; }
        public KisiKutugu MaviKartliKisiKutukleri { get; set; }
        public KisiKutugu YabanciKisiKutukleri { get; set; }
    }

    public class KisiKutugu
    {
        public HataBilgisi HataBilgisi { get; set; }
        public KisiBilgisi KisiBilgisi { get; set; }
    }

    public class KisiBilgisi
    {
        public HataBilgisi HataBilgisi { get; set; }
        public string TCKimlikNo { get; set; }
        public string KimlikNo { get; set; }
        public TemelBilgisi TemelBilgisi { get; set; }
    }

    public class TemelBilgisi
    {
        public string Ad { get; set; }
        public string Soyad { get; set; }
        public Tarih DogumTarih { get; set; }
    }

    public class Tarih
    {
        public int? Yil { get; set; }
        public int? Ay { get; set; }
        public int? Gun { get; set; }
    }
}
