/*
 * Carries the binary protocol over TCP to port 6000 of the first address that the host name
 * resolves to. The constructor throws DataError when resolving or connecting fails. Each packet is
 * read as an 8-byte header followed by a payload whose length is in header bytes 6 and 7. A short
 * read drains the stream with flush and returns null. Both readFromStream and writeToStream open a
 * new connection first when the socket reports it is no longer connected.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

namespace LorriRio
{
    public class BinaryTCP : BinaryIP
    {
        private const int binaryPort = 6000;
        
        private TcpClient skt = null;
        private IPAddress address = null;
        private IPEndPoint endpoint = null;
        private NetworkStream stream = null;

        public BinaryTCP(String host)
        {
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(host);
                // Only the first resolved address is used. Other addresses are not tried.
                if (addresses.Length == 0) throw new DataError(DataError.HOST_ERROR);
                address = addresses[0];
            }
            catch (ArgumentException)
            {
                throw new DataError(DataError.HOST_ERROR);
            }
            catch (SocketException)
            {
                throw new DataError(DataError.SOCKET_OPEN_ERROR);
            }
            endpoint = new IPEndPoint(address, binaryPort);
            // reconnect swallows its own errors, so a failed connect shows up only as
            // skt.Connected being false.
            reconnect();
            if (!skt.Connected) { skt.Close(); throw new DataError(DataError.TCP_CONNECT_ERROR); }
        }

        internal void reconnect()
        {
            try
            {
                // The previous client is closed before a new one replaces it, so at most one
                // socket stays open.
                if (skt != null) skt.Close();
                skt = new TcpClient();
                // defaultTimeout comes from the base class and is applied to both the socket and
                // the stream.
                skt.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, defaultTimeout);
                skt.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, defaultTimeout);
                skt.Connect(endpoint);
                stream = skt.GetStream();
                stream.ReadTimeout = defaultTimeout;
                stream.WriteTimeout = defaultTimeout;
            }
            catch (Exception)
            {
            }
        }

        internal override byte[] readFromStream()
        {
            if (!skt.Connected) reconnect();
            try
            {
                byte[] header = new byte[8];
                int r = 0, n;
                while (r < 8 && (n = stream.Read(header, r, 8 - r)) > 0) r += n;
                if (r != 8)
                {
                    flush();
                    return null;
                }
                // Little-endian 16-bit length. For example, bytes 0x10 and 0x01 give 16 + 256 =
                // 272 bytes, and the largest is 65535.
                int dataLength = header[6] + header[7] * 256;
                byte[] data = new byte[8 + dataLength];
                // The header is copied to the front, so the returned array is the whole packet,
                // header included.
                Buffer.BlockCopy(header, 0, data, 0, 8);
                // A single Read may return fewer bytes than asked, so it is repeated until the
                // payload is complete. A stream that ends first is treated as a bad packet and the
                // rest of the stream is flushed.
                int r1 = 0;
                while (r1 < dataLength && (n = stream.Read(data, 8 + r1, dataLength - r1)) > 0) r1 += n;
                if (r1 != dataLength)
                {
                    flush();
                    return null;
                }
                return data;
            }
            catch (System.IO.IOException e)
            {
                flush();
                // Read errors such as timeouts still reach the caller, after the stream has been
                // drained.
                throw e;
            }
            catch (ArgumentNullException)
            {
                flush();
                return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                flush();
                return null;
            }
            catch (ObjectDisposedException)
            {
                flush();
                return null;
            }

        }

        internal override void writeToStream(byte[] data, int length)
        {
            if (!skt.Connected) reconnect();
            stream.Write(data, 0, length);
        }

        /// <summary>
        /// Reads and discards every byte that is available, then waits 100 ms. It repeats while the
        /// last pass found data, so it returns only after a 100 ms pass with nothing arriving.
        /// Stream and socket errors end it quietly.
        /// </summary>
        internal override void flush()
        {
            try
            {
                bool cont = true;
                while (cont)
                {
                    cont = false;
                    while (stream.DataAvailable)
                    {
                        stream.ReadByte();
                        cont = true;
                    }
                    // Lets the Windows Forms message loop run during the wait so the UI keeps
                    // responding.
                    Application.DoEvents();
                    Thread.Sleep(100);
                    Application.DoEvents();
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (SocketException)
            {
            }
            catch (NotSupportedException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public override String ConnectionType { get { return "BinaryTCP"; } }
    }
}
