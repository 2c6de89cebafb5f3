/*
 * Best-effort helpers for sockets and serial ports that do nothing on null and swallow any
 * exception, so callers can use them during cleanup without guarding.
 */
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;

namespace Common.Net.Extensions
{
    public static class NetExtension
    {
        public static void TryEnableDontFragment(this Socket socket)
        {
            if (socket == null)
                return;
            // DontFragment is an IPv4 socket option, so other address families are left unchanged.
            if (socket.AddressFamily != AddressFamily.InterNetwork)
                return;

            try
            {
                socket.SetSocketOption(SocketOptionLevel.IP,
                                       SocketOptionName.DontFragment,
                                       true);
            }
            catch { }
        }

        public static void SafeClose(this Socket socket)
        {
            if (socket == null)
                return;

            try
            {
                // Shutdown is attempted only on a connected socket. Close and Dispose run in the
                // finally block whether or not it throws.
                if (socket.Connected)
                    socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                // ignore
            }
            finally
            {
                try { socket.Close(); socket.Dispose(); } catch { }
            }
        }

        public static void SafeClose(this System.IO.Ports.SerialPort port)
        {
            if (port == null)
                return;

            try
            {
                // Close runs only while the port is open, and Dispose is always attempted
                // afterwards.
                if (port.IsOpen)
                    port.Close();
            }
            catch
            {
                // ignore
            }
            finally
            {
                try { port.Dispose(); } catch { }
            }
        }
    }
}
