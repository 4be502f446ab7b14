using System.Net.Sockets;
using System.Threading.Tasks;

namespace BelleVel.Core
{
    /// <summary>Whether the game's login server accepts connections.</summary>
    public static class LoginServerStatus
    {
        /// <summary>True when a TCP connection opens within timeoutMs; never throws.</summary>
        public static async Task<bool> IsOnlineAsync(string host, int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    Task connect = client.ConnectAsync(host, port);
                    if (await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false) != connect) return false;
                    await connect.ConfigureAwait(false);
                    return client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
