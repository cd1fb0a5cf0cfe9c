using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The tests share one environment (databases, settings files), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EskiSistemKoprusu.Tests
{
    /// <summary>Runs the built program through stubs/kopru.sh, as a user does.</summary>
    internal static class Kopru
    {
        internal static readonly string Kok = KokuBul();

        internal sealed class Sonuc
        {
            public int Kod;
            public string Cikti;
            public string Hata;
        }

        internal static Sonuc Calistir(string girdi, params string[] args) => Baslat("bash", girdi, args);

        /// <summary>Runs the program on a machine named HASTAKABUL: its own UTS namespace for this one run.</summary>
        internal static Sonuc CalistirHastakabul(params string[] args) =>
            Baslat("unshare", null, new[] { "--uts", "bash", "-c", "'hostname HASTAKABUL && exec bash \"$0\" \"$@\"'" }, args);

        internal static Sonuc Baslat(string dosya, string girdi, string[] args, string[] sonrakiler = null)
        {
            var bilgi = new ProcessStartInfo(dosya) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Kok };
            string betik = "\"" + Path.Combine(Kok, "stubs", "kopru.sh") + "\"";
            bilgi.Arguments = sonrakiler == null ? betik + " " + string.Join(" ", args) : string.Join(" ", args) + " " + betik + " " + string.Join(" ", sonrakiler);
            using (var p = Process.Start(bilgi))
            {
                var hata = p.StandardError.ReadToEndAsync();
                if (girdi != null) p.StandardInput.Write(girdi);
                p.StandardInput.Close();
                string cikti = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(300000)) { p.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                // Mono writes a UTF-8 byte-order mark where the program sets Console.OutputEncoding.
                return new Sonuc { Kod = p.ExitCode, Cikti = cikti.Replace("\uFEFF", ""), Hata = hata.Result.Replace("\uFEFF", "") };
            }
        }

        /// <summary>A run in the background whose stdout lines can be awaited while it runs; disposing waits for its end.</summary>
        internal sealed class ArkaPlan : IDisposable
        {
            private readonly Process p;
            private readonly List<string> satirlar = new List<string>();

            internal ArkaPlan(params string[] args)
            {
                p = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Kok, "stubs", "kopru.sh") + "\" " + string.Join(" ", args)) {
                    UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Kok });
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (satirlar) satirlar.Add(e.Data.Replace("\uFEFF", "")); };
                p.BeginOutputReadLine();
            }

            /// <summary>The first line that contains the text, waited for up to 30 s.</summary>
            internal string Bekle(string parca)
            {
                for (var sure = Stopwatch.StartNew(); sure.Elapsed.TotalSeconds < 30; Thread.Sleep(100))
                    lock (satirlar) { string satir = satirlar.FirstOrDefault(x => x.Contains(parca)); if (satir != null) return satir; }
                lock (satirlar) throw new TimeoutException(parca + ":\n" + string.Join("\n", satirlar));
            }

            public void Dispose()
            {
                if (!p.WaitForExit(300000)) p.Kill();
                p.Dispose();
            }
        }

        internal static string Satir(string metin, string onEk)
        {
            foreach (string satir in metin.Split('\n'))
                if (satir.StartsWith(onEk, StringComparison.Ordinal)) return satir.TrimEnd('\r').Substring(onEk.Length);
            return null;
        }

        internal static string Coz(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

        /// <summary>The Base64 JSON value of a KEY=... line, parsed.</summary>
        internal static dynamic Json(string metin, string onEk)
        {
            string deger = Satir(metin, onEk);
            Assert.True(deger != null, onEk + " yok:\n" + metin);
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Coz(deger));
        }

        /// <summary>Writes (or with null removes) the main-source list the program reads from ApplicationData.</summary>
        internal static void AnaKaynaklar(string json)
        {
            string dosya = Path.Combine(Kok, ".ortam", "xdg", "config", "ahbsbildirim", "ana-kaynaklar.json");
            if (json == null) { File.Delete(dosya); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(dosya));
            File.WriteAllText(dosya, json);
        }

        private static string KokuBul()
        {
            string dizin = AppDomain.CurrentDomain.BaseDirectory;
            while (dizin != null && !File.Exists(Path.Combine(dizin, "stubs", "kopru.sh"))) dizin = Path.GetDirectoryName(dizin);
            if (dizin == null) throw new DirectoryNotFoundException("stubs/kopru.sh");
            return dizin;
        }
    }
}
