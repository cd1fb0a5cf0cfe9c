// Stand-in for the old library's USS service client (HastaKabulLibrary.Services.UssApiService): asks the national USS
// web service, with a unit's credentials, where a person is registered (GetHastaHekimBirimBilgisi). Failures are
// thrown as uss_* codes.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using HastaKabulLibrary.Data.Dao;
using HastaKabulLibrary.Models;

namespace HastaKabulLibrary.Services
{
    public class UssApiService
    {
        /// <summary>The person's USS registration (null when USS does not know the number), asked with the
        /// credentials of unit birimId.</summary>
        public static USS_YardimciServisler.UssHasta GetHastaByKimlikIdBirim(string tcKimlikNo, int birimId)
        {
            AileHekimligiBirimi birim = new AileHekimligiBirimiDao().GetAileHekimligiBirimi(birimId)
                ?? throw new InvalidOperationException("uss_birim_bulunamadi");
            return Sorgula(birim, tcKimlikNo).sonuc;
        }

        /// <summary>The reply of durum 1; a refusal (durum 0) or a failed call is thrown.</summary>
        internal static USS_YardimciServisler.HastaBirimBilgisi Sorgula(AileHekimligiBirimi birim, string tcKimlikNo)
        {
            USS_YardimciServisler yardimci = new USS_YardimciServisler();
            string govde;
            using (HttpClient istemci = yardimci.GetClient(birim))
            {
                try
                {
                    using (HttpResponseMessage yanit = istemci.GetAsync(yardimci.USSLinkOlustur(Convert.ToString(birim.CkysBirimKodu), tcKimlikNo, "", "", "", 24, ""))
                        .GetAwaiter().GetResult())
                    {
                        if (!yanit.IsSuccessStatusCode) throw new InvalidOperationException("uss_http_reddedildi");
                        govde = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
                catch (TaskCanceledException) { throw new InvalidOperationException("uss_sorgu_zaman_asimi"); }
                catch (HttpRequestException) { throw new InvalidOperationException("uss_servis_baglantisi_basarisiz"); }
            }
            USS_YardimciServisler.HastaBirimBilgisi bilgi;
            try { bilgi = new JavaScriptSerializer().Deserialize<USS_YardimciServisler.HastaBirimBilgisi>(govde); }
            catch (ArgumentException) { throw new InvalidOperationException("uss_yanit_bicimi_gecersiz"); }
            catch (InvalidOperationException) { throw new InvalidOperationException("uss_yanit_bicimi_gecersiz"); }
            if (bilgi == null) throw new InvalidOperationException("uss_yanit_bicimi_gecersiz");
            if (bilgi.durum == 1) return bilgi;
            string mesaj = (bilgi.Mesaj ?? "").ToLowerInvariant();
            throw new InvalidOperationException(mesaj.Contains("uygulama") ? "uss_uygulama_kodu_reddedildi"
                : mesaj.Contains("kullanıcı") || mesaj.Contains("şifre") ? "uss_birim_kimligi_reddedildi" : "uss_sorgu_basarisiz");
        }
    }
}
