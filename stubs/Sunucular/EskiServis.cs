// Stand-in for the old patient-admission application's local service port (127.0.0.1:3858): it accepts TCP
// connections and closes them, which is all the bridge's port check needs.
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Sunucular
{
    public static class EskiServis
    {
        public static void Baslat(int port)
        {
            TcpListener dinleyici = new TcpListener(IPAddress.Loopback, port);
            dinleyici.Start();
            Task.Run(async () =>
            {
                while (true)
                    using (TcpClient istemci = await dinleyici.AcceptTcpClientAsync()) { }
            });
        }
    }
}
