/*
 * Owns one TCP connection to the panel, with a background thread that splits incoming bytes into
 * frames through AdvancedProtocol.Read. That thread checks each frame against the current protocol
 * and hands good ones to OnProcessMessage. Sending goes through AddOutMessage, which frames the
 * message with the current protocol while holding sendLock. Disconnect takes the same lock, so a
 * send and a close never overlap. Until Connect has run, or after Disconnect, outgoing messages
 * are dropped.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Advanced.Communication.Protocol.Advanced;

namespace Advanced.Communication.Service
{
    // The link to the panel over TCP. It starts in the PC protocol; ChangeProtocol replaces it. A reading thread
    // raises OnProcessMessage for each whole frame received with a good checksum.
    public class CommunicationService
    {
        private readonly object sendLock = new object();
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// Volatile so that the reading thread sees a protocol set from another thread by
        /// ChangeProtocol without taking a lock.
        /// </summary>
        private volatile AdvancedProtocol protocol = new AdvancedPcProtocol();

        public event EventHandler<MemoryStream> OnProcessMessage;

        public void Connect(string host, int port)
        {
            client = new TcpClient(host, port);
            stream = client.GetStream();
            // The thread is given this stream rather than the field, so Disconnect nulling the
            // field does not affect it; closing the client makes its read throw, and that ends the
            // thread.
            Thread readThread = new Thread(ReadFrames);
            readThread.Name = "CommunicationIn";
            readThread.IsBackground = true;
            readThread.Start(stream);
        }

        public void Disconnect()
        {
            lock (sendLock)
            {
                if (client != null)
                {
                    client.Close();
                }

                // With stream null, later AddOutMessage calls drop their messages.
                client = null;
                stream = null;
            }
        }

        public void ChangeProtocol(AdvancedProtocol newProtocol)
        {
            // Applies to the next frame sent and the next frame checked.
            protocol = newProtocol;
        }

        // Called from several threads. A message for a link that is down is dropped.
        public void AddOutMessage(object message)
        {
            lock (sendLock)
            {
                try
                {
                    if (stream != null)
                    {
                        AdvancedProtocol.Write(stream, protocol.GetFrame(message));
                    }
                }
                catch (IOException)
                {
                    // Disconnect takes sendLock again on this thread, which a C# lock allows.
                    Disconnect();
                }
            }
        }

        private void ReadFrames(object from)
        {
            try
            {
                byte[] frame;
                while ((frame = AdvancedProtocol.Read((Stream) from)) != null)
                {
                    EventHandler<MemoryStream> handler = OnProcessMessage;
                    // A frame with a bad checksum, or one arriving while nothing is subscribed, is
                    // dropped without notice; the handler runs on the reading thread.
                    if (protocol.IsValid(frame) && handler != null)
                    {
                        // Each frame gets its own stream, left positioned at its end;
                        // AdvancedMessage reads it through ToArray, so the position does not
                        // matter there.
                        MemoryStream received = new MemoryStream();
                        received.Write(frame, 0, frame.Length);
                        handler(this, received);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
            {
            }
        }
    }
}
