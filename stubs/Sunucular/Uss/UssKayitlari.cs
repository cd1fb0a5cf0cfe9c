// Stands in for the national USS web service: its GetHastaHekimBirimBilgisi answer. The credentials it knows and its
// registry both come from the clinic description (stubs/veri/klinik.json, read on every request): each unit's
// uss.kullaniciAdi/uss.sifre with the top-level uygulamaKodu; a person's registered unit (CKYS code, name, address and
// its hekim), or the person's ussKaydi, a registration outside this clinic.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Sunucular
{
    public sealed class UssKayitlari
    {
        private static readonly JsonSerializerOptions Secenek = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly string dosya;

        public UssKayitlari(string klinikDosyasi)
        {
            dosya = klinikDosyasi;
            using (JsonDocument.Parse(File.ReadAllText(dosya))) { }
        }

        /// <summary>The JSON body for `GET api/genel/GetHastaHekimBirimBilgisi?tcKimlikNo=tc`.</summary>
        public string HastaHekimBirimBilgisi(string tc, IReadOnlyDictionary<string, string> basliklar)
        {
            using JsonDocument belge = JsonDocument.Parse(File.ReadAllText(dosya));
            JsonElement kok = belge.RootElement;
            string Baslik(string ad) => basliklar.TryGetValue(ad, out string d) ? d : "";
            string Metin(JsonElement e, string ad) =>
                e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out JsonElement d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            JsonElement[] Dizi(string ad) => kok.TryGetProperty(ad, out JsonElement d) ? d.EnumerateArray().ToArray() : Array.Empty<JsonElement>();

            // The application code is checked first, then the unit's user name and password as a pair.
            if (!string.Equals(Baslik("UygulamaKodu"), Metin(kok, "uygulamaKodu"), StringComparison.OrdinalIgnoreCase))
                return Red("Uygulama kodu tanınmadı");
            JsonElement[] birimler = Dizi("birimler");
            if (!birimler.Any(b => b.TryGetProperty("uss", out JsonElement u) &&
                    Metin(u, "kullaniciAdi") == Baslik("KullaniciAdi") && Metin(u, "sifre") == Baslik("Sifre")))
                return Red("Kullanıcı adı veya şifre hatalı");

            object sonuc = null;
            JsonElement kisi = Dizi("kisiler").FirstOrDefault(k => Metin(k, "tc") == tc);
            string adSoyad = (Metin(kisi, "ad") + " " + Metin(kisi, "soyad")).Trim().ToUpper(new CultureInfo("tr-TR"));
            if (kisi.ValueKind != JsonValueKind.Object) { }
            else if (kisi.TryGetProperty("ussKaydi", out JsonElement dis) && dis.ValueKind == JsonValueKind.Object)
                sonuc = Hasta(adSoyad, Metin(dis, "hekim"), Metin(dis, "birimAdi"), Metin(dis, "adresi"), dis.GetProperty("birimKodu").GetInt64());
            else if (kisi.TryGetProperty("kayitliBirimId", out JsonElement id) && id.ValueKind == JsonValueKind.Number)
            {
                JsonElement birim = birimler.FirstOrDefault(b => b.GetProperty("id").GetInt32() == id.GetInt32());
                JsonElement hekim = Dizi("personel").FirstOrDefault(p => Metin(p, "gorev") == "hekim" && p.GetProperty("birimId").GetInt32() == id.GetInt32());
                if (birim.ValueKind == JsonValueKind.Object)
                    sonuc = Hasta(adSoyad, hekim.ValueKind == JsonValueKind.Object ? Metin(hekim, "ad") + " " + Metin(hekim, "soyad") : null,
                        Metin(birim, "adi"), Metin(birim, "adresi"), birim.GetProperty("ckysKodu").GetInt64());
            }
            return JsonSerializer.Serialize(new { durum = 1, sonuc }, Secenek);
        }

        private static object Hasta(string adSoyad, string hekim, string adi, string adresi, long kodu) =>
            new { hastaAdSoyad = adSoyad, hekimAdSoyad = hekim, birimBilgileri = new { adi, adresi, kodu } };

        private static string Red(string mesaj) => JsonSerializer.Serialize(new { durum = 0, mesaj, sonuc = (object)null }, Secenek);
    }
}
