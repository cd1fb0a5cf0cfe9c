// Stands in for the national USS web service (https://ussservis.saglik.gov.tr/): an HTTP proxy on 127.0.0.1 that accepts
// only `CONNECT ussservis.saglik.gov.tr:443`, then speaks TLS 1.2 with the stand-in certificate (a PFX made by
// stubs/ortam.sh) and serves HTTP/1.1 requests (keep-alive, Content-Length) on that tunnel; UssKayitlari answers them.
// The program reaches it through https_proxy, which stubs/kopru.sh sets on the program's command only.
// Settings: USS_VEKIL_PORT (default 3128), USS_PFX and USS_PFX_SIFRE (the server certificate), KPS_KAYIT_DOSYASI (klinik.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Sunucular
{
    public static class UssSunucusu
    {
        private const string Host = "ussservis.saglik.gov.tr";

        public static void Baslat()
        {
            string Ayar(string ad, string varsayilan = null) =>
                Environment.GetEnvironmentVariable(ad) ?? varsayilan ?? throw new InvalidOperationException(ad + " yok");
            int port = int.Parse(Ayar("USS_VEKIL_PORT", "3128"));
            // Loaded again for every tunnel, so a certificate that stubs/ortam.sh makes anew is served without a restart.
            Func<X509Certificate2> sertifika = () => X509CertificateLoader.LoadPkcs12FromFile(Ayar("USS_PFX"), Ayar("USS_PFX_SIFRE", ""));
            sertifika().Dispose();
            var kayitlar = new UssKayitlari(Ayar("KPS_KAYIT_DOSYASI"));
            var dinleyici = new TcpListener(IPAddress.Loopback, port);
            dinleyici.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            dinleyici.Start(32);
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        TcpClient istemci = dinleyici.AcceptTcpClient();
                        new Thread(() => Hizmet(istemci, sertifika, kayitlar)) { IsBackground = true, Name = "uss" }.Start();
                    }
                    catch (Exception e) { Console.Error.WriteLine("[uss] accept: " + e.Message); Thread.Sleep(100); }
                }
            }) { IsBackground = true, Name = "uss-dinleyici" }.Start();
        }

        private static void Hizmet(TcpClient istemci, Func<X509Certificate2> sertifika, UssKayitlari kayitlar)
        {
            using (istemci)
            {
                try
                {
                    istemci.ReceiveTimeout = 120000;
                    NetworkStream ag = istemci.GetStream();
                    // The proxy step: CONNECT to the service's host and default port only.
                    string[] istek = (SatirOku(ag) ?? "").Split(' ');
                    BasliklariOku(ag);
                    if (istek.Length != 3 || istek[0] != "CONNECT" || !string.Equals(istek[1], Host + ":443", StringComparison.OrdinalIgnoreCase))
                    {
                        Yaz(ag, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    Yaz(ag, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using (X509Certificate2 sunucu = sertifika())
                    using (var tls = new SslStream(ag))
                    {
                        tls.AuthenticateAsServer(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = sunucu,
                            EnabledSslProtocols = SslProtocols.Tls12,
                        });
                        while (IstekYanitla(tls, kayitlar)) { }
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is AuthenticationException || e is ObjectDisposedException) { }
                catch (Exception e) { Console.Error.WriteLine("[uss] " + e); }
            }
        }

        /// <summary>Answers one request on the tunnel; false when the connection is to be closed.</summary>
        private static bool IstekYanitla(Stream tls, UssKayitlari kayitlar)
        {
            string satir = SatirOku(tls);
            if (string.IsNullOrEmpty(satir)) return false;
            Dictionary<string, string> basliklar = BasliklariOku(tls);
            string[] istek = satir.Split(' ');
            if (basliklar.TryGetValue("Content-Length", out string uzunlukMetni) && int.TryParse(uzunlukMetni, out int uzunluk))
                for (int i = 0; i < uzunluk && tls.ReadByte() >= 0; i++) { }
            int durum = 200;
            string govde = "";
            if (istek.Length != 3 || basliklar.ContainsKey("Transfer-Encoding")) { durum = 400; }
            else
            {
                string[] hedef = istek[1].Split('?', 2);
                if (!string.Equals(hedef[0], "/api/genel/GetHastaHekimBirimBilgisi", StringComparison.OrdinalIgnoreCase)) durum = 404;
                else if (istek[0] != "GET") durum = 405;
                else govde = kayitlar.HastaHekimBirimBilgisi(SorguDegeri(hedef.Length > 1 ? hedef[1] : "", "tcKimlikNo"), basliklar);
            }
            bool kapat = durum == 400 || (basliklar.TryGetValue("Connection", out string baglanti) && baglanti.Equals("close", StringComparison.OrdinalIgnoreCase));
            Console.Error.WriteLine("[uss] " + (istek.Length > 1 ? istek[0] + " " + istek[1].Split('?')[0] : "?") + " -> " + durum);
            byte[] veri = Encoding.UTF8.GetBytes(govde);
            string neden = durum == 200 ? "OK" : durum == 404 ? "Not Found" : durum == 405 ? "Method Not Allowed" : "Bad Request";
            Yaz(tls, "HTTP/1.1 " + durum + " " + neden + "\r\n" + (durum == 200 ? "Content-Type: application/json; charset=utf-8\r\n" : "") +
                "Content-Length: " + veri.Length + "\r\n" + (kapat ? "Connection: close\r\n" : "") + "\r\n");
            tls.Write(veri, 0, veri.Length);
            tls.Flush();
            return !kapat;
        }

        private static string SorguDegeri(string sorgu, string ad)
        {
            foreach (string parca in sorgu.Split('&'))
            {
                string[] ikili = parca.Split('=', 2);
                if (ikili.Length == 2 && string.Equals(ikili[0], ad, StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(ikili[1].Replace('+', ' '));
            }
            return null;
        }

        private static Dictionary<string, string> BasliklariOku(Stream s)
        {
            var basliklar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int n = 0; n < 100; n++)
            {
                string satir = SatirOku(s);
                if (string.IsNullOrEmpty(satir)) return basliklar;
                int iki = satir.IndexOf(':');
                if (iki > 0) basliklar[satir.Substring(0, iki).Trim()] = satir.Substring(iki + 1).Trim();
            }
            throw new IOException("çok fazla başlık");
        }

        /// <summary>One CRLF-terminated line, read a byte at a time (nothing past it is consumed); null at end of stream.</summary>
        private static string SatirOku(Stream s)
        {
            var tampon = new List<byte>();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n')
                if (tampon.Count < 16384) tampon.Add((byte)b); else throw new IOException("satır çok uzun");
            if (b < 0 && tampon.Count == 0) return null;
            return Encoding.UTF8.GetString(tampon.ToArray()).TrimEnd('\r');
        }

        private static void Yaz(Stream s, string metin)
        {
            byte[] veri = Encoding.ASCII.GetBytes(metin);
            s.Write(veri, 0, veri.Length);
            s.Flush();
        }
    }
}
