/*
 * Carries the binary request/reply protocol over UDP. The constructor resolves the host to its
 * first address on port 3000 and sets the socket's receive timeout from defaultTimeout. Each
 * request then sends one datagram through writeToStream and takes the reply as one datagram from
 * readFromStream. On errors, flush drains stale datagrams so later replies match their requests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO;

namespace LorriRio
{
    public class BinaryUDP: BinaryIP
    {
        #region Private data

        private const int binaryPort = 3000;
        private UdpClient skt;
        private IPAddress address;
        private IPEndPoint endpoint;

        #endregion
        #region Constructor

        public BinaryUDP (string host)
		{
			try
			{
				IPAddress[] addresslist = Dns.GetHostAddresses(host);
				if (addresslist.Length == 0) throw new DataError(DataError.HOST_ERROR);
				// Only the first resolved address is used; an empty list raises HOST_ERROR
				// instead.
				address = addresslist[0];
			}
			catch (ArgumentException) { throw new DataError(DataError.HOST_ERROR); }
			catch (System.Net.Sockets.SocketException)  { throw new DataError(DataError.SOCKET_OPEN_ERROR); }

			endpoint = new IPEndPoint(address, binaryPort);
			skt = new UdpClient();

			skt.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, defaultTimeout);
		}

		#endregion
        #region Abstract methods implementation: Stream Read and Write

        internal override byte[] readFromStream()
        {
			try
			{
				IPEndPoint remoteep = new IPEndPoint(address, binaryPort);
				// One Receive returns one whole datagram, which becomes the reply buffer for
				// checkReceivedHeader.
				return skt.Receive(ref remoteep);
			}
			catch (IOException e)
			{
				flush();
				throw e;
			}
            catch (ArgumentNullException) { flush(); return null; }
            catch (ArgumentOutOfRangeException) { flush(); return null; }
            catch (ObjectDisposedException) { flush(); return null; }
        }

        /// <summary>
        /// Callers pass a MemoryStream's GetBuffer, which can be longer than the message, so length
        /// limits the datagram to the bytes actually written.
        /// </summary>
        internal override void writeToStream(byte[] data, int length) { skt.Send(data, length, endpoint); }

        internal override void flush()
        {
            //flush reads everything that is left in the everything data in the fifo between the control and the application
            try
            {
                bool cont = true;
                // Receive sets its argument to the sender, so endpoint (where requests go) is not
                // passed to it.
                IPEndPoint sender = new IPEndPoint(address, binaryPort);
                // Only a pass that finds no waiting data ends the loop. The 100 ms pause between
                // passes lets late replies arrive and be discarded too.
                while (cont)
                {
                    cont = false;
                    while (skt.Available > 0) { skt.Receive(ref sender); cont = true; }

                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                    Application.DoEvents();
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (NotSupportedException) { }
            catch (ObjectDisposedException) { }
        }

        #endregion
        #region Implementation of BinaryConnection: ConnectionType

        public override string ConnectionType { get { return "BinaryUDP"; } }

        #endregion
    }
}
