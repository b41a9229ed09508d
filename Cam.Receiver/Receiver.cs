/*
 * Owns one TCP client socket: StartClient connects and starts a thread that reads chunks and
 * passes copies to dataReceived, sendData writes ASCII text, and Close shuts the socket and thread
 * down.
 */
namespace Cam.Receiver
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class Receiver
    {
        private Socket sender;
        private Thread receiveThread;

        public event Action<byte[]> dataReceived;

        /// <summary>
        /// Throws if the address cannot be parsed or the connection fails, which InitLoop's retry
        /// relies on; any earlier socket is closed first.
        /// </summary>
        public void StartClient(string ip, int port)
        {
            IPAddress serverAddress = IPAddress.Parse(ip);
            IPEndPoint endPoint = new IPEndPoint(serverAddress, port);
            sender?.Close();
            sender = new Socket(serverAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            sender.Connect(endPoint);
            Console.WriteLine("Socket connected to {0}", sender.RemoteEndPoint.ToString());


            receiveThread = new Thread(new ThreadStart(receiveData));
            receiveThread.Start();
        }

        public void sendData(string data)
        {
            try
            {
                // Uses ASCII encoding, and send errors propagate to the caller.
                byte[] message = Encoding.ASCII.GetBytes(data);
                sender.Send(message);
                Console.WriteLine($"Message is send: {message}");
            }
            catch (Exception ex)
            {
                throw;
            }

        }

        private void receiveData()
        {
            try
            {

                // Reused for every read; each chunk is copied into an exact-size array so handlers
                // can keep it after the next Receive overwrites this buffer.
                byte[] bytes = new byte[32768];

                while (sender.Connected)
                {
                    Console.WriteLine("*Ready for receive data");
     
                    int received = sender.Receive(bytes);
                    // Zero bytes means the peer closed the connection, which ends the loop.
                    if (received == 0)
                        break;
                    
                    Console.WriteLine($"*Byte length: {received}");

                    byte[] data = new byte[received];
                    Array.Copy(bytes, data, received);
                    // Invoked synchronously, so the next read waits until the handler returns.
                    dataReceived(data);

                    Thread.Sleep(1);
                }

                Console.WriteLine("Receiving data stoped");




            }
            catch (Exception ex)
            {
                Console.WriteLine("Receiving data stoped: " + ex.Message);
            }
        }

        public void Close()
        {
            // Shutdown runs only on a connected socket, while Close and the thread abort run
            // either way.
            if (sender.Connected)
                sender.Shutdown(SocketShutdown.Both);
            sender.Close();
            receiveThread.Abort();
        }
    }
}
