using System;
using System.Diagnostics;
using System.IO;
using System.Text;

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

        internal static Sonuc Calistir(string girdi, params string[] args)
        {
            var bilgi = new ProcessStartInfo("bash") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Kok };
            bilgi.Arguments = "\"" + Path.Combine(Kok, "stubs", "kopru.sh") + "\" " + string.Join(" ", args);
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

        internal static string Satir(string metin, string onEk)
        {
            foreach (string satir in metin.Split('\n'))
                if (satir.StartsWith(onEk, StringComparison.Ordinal)) return satir.TrimEnd('\r').Substring(onEk.Length);
            return null;
        }

        internal static string Coz(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

        private static string KokuBul()
        {
            string dizin = AppDomain.CurrentDomain.BaseDirectory;
            while (dizin != null && !File.Exists(Path.Combine(dizin, "stubs", "kopru.sh"))) dizin = Path.GetDirectoryName(dizin);
            if (dizin == null) throw new DirectoryNotFoundException("stubs/kopru.sh");
            return dizin;
        }
    }
}
