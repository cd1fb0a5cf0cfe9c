// Part of the SQL Server stand-in (stubs/Sunucular): the seed rows of the old admission database SBHASTAKABUL.
// For now only the units (dbo.BIRIM) of klinik.json; rows that need the old library's encryption (KSF, LOG, ...)
// are not made up here.
namespace Sunucular.Veri
{
    public static class SbHastaKabulTohumu
    {
        public static void Yaz(KlinikDosyasi k, TabloYazici y)
        {
            foreach (BirimBilgisi b in k.Birimler)
                y.Ekle("BIRIM", ("BIRIMID", b.Id), ("BIRIMKODU", b.Kodu), ("DURUM", b.Durum), ("SILINDI", b.Silindi));
        }
    }
}
