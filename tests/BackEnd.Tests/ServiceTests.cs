namespace PrideTix.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Xunit;

    public class ServiceTests : IMyObserver
    {
        /// <summary>
        /// It stays set until Reset is called, so the second wait in the reset test needs a Reset
        /// first.
        /// </summary>
        static ManualResetEventSlim terminated = new ManualResetEventSlim();

        /// <summary>
        /// Runs once before the class is first used, so all tests share this host, and the
        /// background thread does not keep the test process alive.
        /// </summary>
        static ServiceTests()
        {
            ThreadHost host = new ThreadHost();
            host.loadConfig();
            host.addObserver(new ServiceTests());
            new Thread(host.execute) { IsBackground = true }.Start();
        }

        void IMyObserver.notify(string subject)
        {
            if (subject == "Connection Terminated")
            {
                terminated.Set();
            }
        }

        static TcpClient connect(int port = 8888)
        {
            // The host may not be listening yet, so refusals are retried 100 ms apart, and the
            // 51st failure (tries equal to 50) is thrown.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return new TcpClient("localhost", port) { ReceiveTimeout = 10000 };
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        static string ask(TcpClient client, string line)
        {
            StreamWriter writer = new StreamWriter(client.GetStream());
            writer.WriteLine(line);
            writer.Flush();
            return new StreamReader(client.GetStream()).ReadLine();
        }

        [Fact]
        public void testLoggedOnAnswersUsedFreeAndNoResponse()
        {
            string explorer = Path.Combine(Directory.CreateTempSubdirectory().FullName, "explorer.exe");
            File.Copy("/bin/sleep", explorer);
            using (TcpClient client = connect())
            {
                Process process = Process.Start(explorer, "60");
                Assert.Equal("TESTLOGGEDON localhost USED " + Environment.MachineName + "\\" + Environment.UserName, ask(client, "TESTLOGGEDON localhost"));
                process.Kill();
                // Waits for the exit so the process is gone before FREE is expected.
                process.WaitForExit();
                Assert.Equal("TESTLOGGEDON localhost FREE", ask(client, "TESTLOGGEDON localhost"));
                Assert.Equal("TESTLOGGEDON nosuchpc ERROR NO_RESPONSE_FROM_PC", ask(client, "TESTLOGGEDON nosuchpc"));
            }
        }

        [Fact]
        public void badLinesAreAnsweredAndTheConnectionGoesOn()
        {
            using (TcpClient client = connect())
            {
                Assert.Equal("TESTLOGGEDON ERROR MALFORMED_COMMAND", ask(client, ""));
                Assert.Equal("TESTLOGGEDON PC01 ERROR UNRECOGNISED_COMMAND", ask(client, "HELLO PC01"));
                Assert.Equal("TESTLOGGEDON TESTLOGGEDON ERROR MALFORMED_COMMAND", ask(client, "TESTLOGGEDON"));
                Assert.Equal("TESTLOGGEDON TESTLOGGEDON a b ERROR MALFORMED_COMMAND", ask(client, "TESTLOGGEDON a b"));
                Assert.Equal(@"TESTLOGGEDON \\localhost ERROR MALFORMED_COMMAND", ask(client, @"TESTLOGGEDON \\localhost"));
            }
        }

        [Fact]
        public void credentialsOfNoLocalAccountAreDenied()
        {
            // Port 0 lets the system pick a free port, so this handler runs apart from the shared
            // host with an account that does not exist.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient client = connect(((IPEndPoint)listener.LocalEndpoint).Port))
            {
                RequestHandler handler = new RequestHandler(listener.AcceptTcpClient(), "1", new WmiConfig("nosuchuser", "secret", 30));
                new Thread(handler.ServiceIncomingRequest) { IsBackground = true }.Start();
                Assert.Equal("TESTLOGGEDON localhost ERROR ACCESS_DENIED", ask(client, "TESTLOGGEDON localhost"));
            }
            listener.Stop();
        }

        [Fact]
        public void resetConnectionIsHeardAsTerminated()
        {
            TcpClient client = connect();
            ask(client, "");
            // A zero linger time makes Close send a reset instead of a normal shutdown.
            client.Client.LingerState = new LingerOption(true, 0);
            client.Client.Close();
            Assert.True(terminated.Wait(10000));
            terminated.Reset();
            client = connect();
            // The client never reads the replies to these 200 empty lines and closes at once, and
            // the host must still report the connection as terminated.
            client.GetStream().Write(System.Text.Encoding.ASCII.GetBytes(new string('\n', 200)));
            client.Close();
            Assert.True(terminated.Wait(10000));
        }
    }
}
