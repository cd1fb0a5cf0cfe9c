// Part of the SQL Server stand-in: the SQL Server Browser (UDP, loopback). Every instance name asked for is answered
// with the stand-in's TCP port, so `.\SQLEXPRESS` (any instance name) reaches the TDS listener.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sunucular
{
    public static class TarayiciSunucusu
    {
        /// <summary>Binds UDP udpPort on 127.0.0.1 (and ::1 when possible) and answers in the background.</summary>
        public static void Baslat(int udpPort, int tcpPort)
        {
            var v4 = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            Dinle(v4, tcpPort);
            try
            {
                var v6 = new UdpClient(AddressFamily.InterNetworkV6);
                v6.Client.Bind(new IPEndPoint(IPAddress.IPv6Loopback, udpPort));
                Dinle(v6, tcpPort);
            }
            catch (Exception) { }
        }

        private static void Dinle(UdpClient udp, int tcpPort)
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        var uzak = new IPEndPoint(udp.Client.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                        byte[] istek = udp.Receive(ref uzak);
                        byte[] yanit = Yanit(istek, tcpPort);
                        if (yanit != null) udp.Send(yanit, yanit.Length, uzak);
                    }
                    catch (SocketException) { Thread.Sleep(10); }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception e) { Console.Error.WriteLine("[tarayici] " + e.Message); }
                }
            })
            { IsBackground = true, Name = "sql-tarayici" }.Start();
        }

        /// <summary>SVR_RESP for CLNT_UCAST_INST (0x04 + name + 0x00), CLNT_UCAST_EX (0x03), CLNT_BCAST_EX (0x02); null otherwise.</summary>
        internal static byte[] Yanit(byte[] istek, int tcpPort)
        {
            if (istek == null || istek.Length == 0) return null;
            string ornek;
            switch (istek[0])
            {
                case 0x02:
                case 0x03:
                    // Broadcast and unicast enumeration get a single instance, always named
                    // SQLEXPRESS, whereas SQL Server Browser lists every instance installed on the
                    // host.
                    ornek = "SQLEXPRESS";
                    break;
                case 0x04:
                {
                    int son = 1;
                    while (son < istek.Length && istek[son] != 0) son++;
                    // Any requested name is echoed back as though that instance existed; the real
                    // Browser sends no reply for an instance name it does not know.
                    ornek = Encoding.ASCII.GetString(istek, 1, son - 1);
                    if (ornek.Length == 0) ornek = "MSSQLSERVER";
                    break;
                }
                default:
                    return null;
            }
            string metin = "ServerName;HASTAKABUL;InstanceName;" + ornek + ";IsClustered;No;Version;15.0.2000.5;tcp;" + tcpPort + ";;";
            byte[] govde = Encoding.ASCII.GetBytes(metin);
            var yanit = new byte[3 + govde.Length];
            yanit[0] = 0x05;
            yanit[1] = (byte)govde.Length;
            yanit[2] = (byte)(govde.Length >> 8);
            Buffer.BlockCopy(govde, 0, yanit, 3, govde.Length);
            return yanit;
        }
    }
}
