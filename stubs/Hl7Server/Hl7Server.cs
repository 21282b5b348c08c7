// Stand-in for the HL7 server that MessageSender sends to: listens on 127.0.0.1 at the port given as its
// argument and answers each MLLP-framed message with an ACK built from that message.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Hl7Server
{
    /// <summary>
    /// A loopback HL7 v2 listener that acknowledges every message it receives.
    /// </summary>
    public static class Hl7Server
    {
        private static int controlId = 0;

        public static void Main(string[] args)
        {
            var listener = Start(int.Parse(args[0]));
            Console.WriteLine("HL7 stand-in listening on {0}", listener.LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on 127.0.0.1 at the port (0 for a free one) and serves connections on a background thread.
        /// </summary>
        public static TcpListener Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        try
                        {
                            Serve(client.GetStream());
                        }
                        catch (IOException)
                        {
                            // The client went away mid-message; serve the next one.
                        }
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Answers each framed message (0x0B, the message, 0x1C 0x0D) until the client closes.
        /// </summary>
        private static void Serve(NetworkStream stream)
        {
            var received = new MemoryStream();
            int next;
            while ((next = stream.ReadByte()) >= 0)
            {
                if (next == 0x0B)
                    received.SetLength(0);
                else if (next == 0x1C)
                {
                    var reply = Encoding.UTF8.GetBytes("\x0B" + Acknowledge(Encoding.UTF8.GetString(received.ToArray())) + "\x1C\r");
                    stream.Write(reply, 0, reply.Length);
                }
                else
                    received.WriteByte((byte)next);
            }
        }

        /// <summary>
        /// Builds the ACK: sending and receiving application and facility swapped, MSH-9 ACK, an own
        /// MSH-10, and MSA-2 the received MSH-10.
        /// </summary>
        private static string Acknowledge(string message)
        {
            var msh = message.Trim('\r', '\n').Split('\r')[0].Split('|');
            return string.Format("MSH|{0}|{3}|{4}|{1}|{2}|{5:yyyyMMddHHmmss}||ACK|ACK{6}|{7}|{8}\rMSA|AA|{9}",
                msh[1], msh[2], msh[3], msh[4], msh[5], DateTime.Now, Interlocked.Increment(ref controlId), msh[10], msh[11], msh[9]);
        }
    }
}
