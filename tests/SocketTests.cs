/*
 * Drives MessageSender against the loopback HL7 listener from Hl7Server, started once for the
 * class. That listener answers each MLLP-framed message with an ACK whose MSA-2 is the sent
 * MSH-10. Before each test, the constructor points the static SocketClientInfo settings back at
 * that listener. The failure test then redirects them to a listener that closes every connection
 * and to a port with no listener, and it restores the retry settings afterwards.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IxviTra.Adapter.Scan.Interface;
using NHapi.Base.Model;
using NHapi.Base.Parser;
using NHapi.Model.V24.Message;
using Xunit;

namespace IxviTra.Adapter.Scan.Interface.Tests
{
    /// <summary>
    /// SocketClientInfo's values are static, so every test that reads or sets them lives in this one class.
    /// </summary>
    public class SocketTests
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port. Being static, the listener is started once and
        /// serves every test in the class.
        /// </summary>
        private static readonly int ServerPort = ((IPEndPoint)Hl7Server.Hl7Server.Start(0).LocalEndpoint).Port;

        public SocketTests()
        {
            SocketClientInfo.Address = "127.0.0.1";
            SocketClientInfo.Port = ServerPort;
            SocketClientInfo.BufferSize = 16;
        }

        private static IMessage Message(string controlId)
        {
            // The control id becomes MSH-10, which the listener echoes in MSA-2, so each reply can
            // be matched to its test.
            return new PipeParser().Parse("MSH|^~\\&|Tests|Lab|IxviTra|Hospital|20260305||ADT^A01|" + controlId + "|P|2.4\rPID|1||12345");
        }

        [Fact]
        public void SocketClientInfoDefaultsMissingKeys()
        {
            // These are the values expected when the configuration has no entries for these keys.
            Assert.Equal(60000, SocketClientInfo.ReviceTimeOut);
            Assert.Equal(5, SocketClientInfo.ErrorRepeatCount);
            Assert.Equal(5000, SocketClientInfo.ErrorSleepMSecodes);
        }

        [Fact]
        public void SendRaisesSendingThenReceivedWithTheAck()
        {
            var events = new List<MessageArgs>();
            var sender = new MessageSender();
            sender.OnMessageSending += (s, e) => events.Add(e);
            sender.OnMessageRecived += (s, e) => events.Add(e);
            sender.OnMessageReciveError += (s, e) => events.Add(e);

            sender.SendMessage(Message("T1"));

            Assert.Equal(2, events.Count);
            Assert.StartsWith("MSH|^~\\&|Tests|Lab|IxviTra|Hospital|", events[0].MessageContent);
            // The reply carries the request's MessageID, which pairs the ACK with the message that
            // caused it.
            Assert.Equal(events[0].MessageID, events[1].MessageID);
            Assert.IsType<ACK>(events[1].Object);
            // Acknowledge swaps sending and receiving application and facility, so Tests|Lab moves
            // to the receiving side.
            Assert.StartsWith("MSH|^~\\&|IxviTra|Hospital|Tests|Lab|", events[1].MessageContent);
            Assert.EndsWith("MSA|AA|T1", events[1].MessageContent);
        }

        [Fact]
        public void FailedSendsRaiseTheErrorAfterErrorRepeatCountAttempts()
        {
            var repeat = SocketClientInfo.ErrorRepeatCount;
            var sleep = SocketClientInfo.ErrorSleepMSecodes;
            // Accepts each connection and closes it at once, so every attempt made against it ends
            // with no reply.
            var closing = new TcpListener(IPAddress.Loopback, 0);
            closing.Start();
            var accepted = 0;
            new Thread(() =>
            {
                while (true)
                {
                    var client = closing.AcceptTcpClient();
                    Interlocked.Increment(ref accepted);
                    client.Close();
                }
            }) { IsBackground = true }.Start();
            var errors = new List<string>();
            var sender = new MessageSender();
            sender.OnMessageRecived += (s, e) => errors.Add("received");
            sender.OnMessageReciveError += (s, e) => errors.Add(e.MessageContent);
            try
            {
                SocketClientInfo.ErrorRepeatCount = 3;
                SocketClientInfo.ErrorSleepMSecodes = 10;
                SocketClientInfo.Port = ((IPEndPoint)closing.LocalEndpoint).Port;
                sender.SendMessage(Message("T2"));
                // One accepted connection per attempt: with ErrorRepeatCount 3, the sender is
                // expected to reconnect three times before giving up.
                Assert.Equal(3, accepted);

                // Starting and then stopping a listener leaves a port known to be free, so the
                // connection attempt is refused.
                var nobody = new TcpListener(IPAddress.Loopback, 0);
                nobody.Start();
                SocketClientInfo.Port = ((IPEndPoint)nobody.LocalEndpoint).Port;
                nobody.Stop();
                sender.SendMessage(Message("T3"));
            }
            finally
            {
                SocketClientInfo.ErrorRepeatCount = repeat;
                SocketClientInfo.ErrorSleepMSecodes = sleep;
            }
            // One error per failed send, and no received event. The second error comes from the
            // refused connection.
            Assert.Equal(2, errors.Count);
            Assert.Contains("refused", errors[1]);
        }

        [Fact]
        public void AsyncReplyArrivesOnAnotherThreadAndNeedsNoSubscriber()
        {
            // This send has no OnMessageRecived subscriber, and the test expects the async reply
            // to be handled without one.
            new MessageSender { ReciveAync = true }.SendMessage(Message("T4"));
            var sender = new MessageSender { ReciveAync = true };
            var arrived = new ManualResetEventSlim();
            var thread = Thread.CurrentThread.ManagedThreadId;
            sender.OnMessageRecived += (s, e) =>
            {
                thread = Thread.CurrentThread.ManagedThreadId;
                arrived.Set();
            };

            sender.SendMessage(Message("T5"));

            Assert.True(arrived.Wait(5000));
            // The async reply is expected to be raised on a thread other than the one that sent
            // it.
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, thread);
        }
    }
}
