/*
 * Sets up the one FTP server that the tests talk to, and gives them a small client for it. The
 * first use of Ftp.Page, which each Session constructor makes, runs the static initializers in the
 * order written: a temporary storage root, a captured console, then the folder tree and a MainPage
 * built with a login and three granted folders. Session speaks the control protocol on port 21 and
 * opens passive data connections for transfers. It reads a transfer's final reply only after the
 * data connection is closed. Parallel test runs are turned off because all tests share this
 * server, its port and its log.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTP_server_3.Tests
{
    // One server for all the tests: the page made as Main makes it, with a login, over a storage root of its own.
    static class Ftp
    {
        /// <summary>
        /// Each test run gets a fresh temporary folder, so files left by earlier runs never show up
        /// in listings.
        /// </summary>
        public static readonly string Root = Directory.CreateTempSubdirectory("ftp").FullName;
        private static readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Declared last, so Root and log are already set when Start runs.
        /// </summary>
        public static readonly MainPage Page = Start();

        private static MainPage Start()
        {
            // Music (with a sub folder) and Pictures will be granted, and D stands for the D:\
            // drive, granted whole. Documents is left ungranted so that secret.txt can show
            // refused paths stay out of reach.
            Directory.CreateDirectory(Local("C/Data/Users/Public/Music/sub"));
            Directory.CreateDirectory(Local("C/Data/Users/Public/Pictures"));
            Directory.CreateDirectory(Local("D"));
            Directory.CreateDirectory(Local("C/Data/Users/Public/Documents"));
            File.WriteAllText(Local("C/Data/Users/Public/Documents/secret.txt"), "private");
            File.WriteAllText(Local("C/Data/Users/Public/Music/a.txt"), "hello");
            File.WriteAllText(Local("C/Data/Users/Public/Music/b.txt"), "bb");
            // This is set before MainPage is made, since each StorageItem reads STORAGE_ROOT when
            // it is constructed; every path the server opens then resolves under Root.
            Environment.SetEnvironmentVariable("STORAGE_ROOT", Root);
            Console.SetOut(log);
            // No synchronization context, as under Main: xunit would wait for the server's async void methods.
            SynchronizationContext.SetSynchronizationContext(null);
            // The arguments are given as a command line would give them: the login name and
            // password, then the folders to grant. The listings show D:\ as SDCARD.
            return new MainPage(new[] { "--login", "bob", "secret", @"C:\Data\Users\Public\Music", @"C:\Data\Users\Public\Pictures", @"D:\" });
        }

        public static string Local(string path)
        {
            return Path.Combine(Root, path);
        }

        /// <summary>
        /// Returns all output since Start, so a check against it also sees lines from tests that
        /// ran before.
        /// </summary>
        public static string Log()
        {
            lock (Console.Out)
            {
                return log.ToString();
            }
        }
    }

    // A plain FTP client on 127.0.0.1:21.
    sealed class Session : IDisposable
    {
        private readonly TcpClient control;
        private readonly StreamReader reader;
        public readonly string Greeting;

        public Session(bool login = true)
        {
            // Reading Ftp.Page forces the static setup, so the server is listening before the
            // first connection.
            Assert.NotNull(Ftp.Page);
            // The 20 s receive timeout turns a reply that never comes into an IOException instead
            // of a hung test.
            control = new TcpClient("127.0.0.1", 21) { ReceiveTimeout = 20000 };
            reader = new StreamReader(control.GetStream());
            Greeting = Reply();
            if (login)
            {
                // The 331 reply is read and dropped; only PASS has to give 230.
                Send("USER bob");
                Assert.StartsWith("230", Send("PASS secret"));
            }
        }

        // A whole reply, its lines joined by \n; null once the server has closed.
        public string Reply()
        {
            // A first line whose fourth character is '-' starts a reply that runs until a line
            // begins with the same code and a space. For example, "211-Features", " EPSV", "211
            // End" come back as those three lines joined by \n. The first line needs at least four
            // characters.
            string line = reader.ReadLine();
            string reply = line;
            if (line != null && line[3] == '-')
            {
                do
                {
                    line = reader.ReadLine();
                    reply += "\n" + line;
                } while (!line.StartsWith(reply.Substring(0, 3) + " "));
            }
            return reply;
        }

        public void Write(string command)
        {
            // Sends one command with its CRLF and reads nothing, so the caller reads the reply
            // later, as with ABOR sent during a transfer.
            byte[] bytes = Encoding.UTF8.GetBytes(command + "\r\n");
            control.GetStream().Write(bytes, 0, bytes.Length);
        }

        public string Send(string command)
        {
            Write(command);
            return Reply();
        }

        // A command on a session of its own: an error reply may run on past its first line.
        public static string Alone(string command)
        {
            // Uses a fresh logged-in session for each call and closes it afterwards, so no unread
            // reply lines are left behind for other commands.
            using (Session session = new Session())
            {
                return session.Send(command);
            }
        }

        public TcpClient Passive()
        {
            // The last two numbers of the 227 reply give the port as high*256+low:
            // (127,0,0,1,195,80) gives 195*256+80 = 50000. The address in the reply is not used;
            // the client always connects to 127.0.0.1.
            Match address = Regex.Match(Send("PASV"), @",(\d+),(\d+)\)");
            int port = int.Parse(address.Groups[1].Value) * 256 + int.Parse(address.Groups[2].Value);
            return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };
        }

        // Runs the command over a passive data connection; gives the reply that ends it and what came.
        public string Download(string command, out byte[] data)
        {
            // The data connection is made before the command is sent and is read to its end, where
            // the server closes it. Only then is the final reply read.
            using (TcpClient connection = Passive())
            {
                Assert.StartsWith("150", Send(command));
                MemoryStream received = new MemoryStream();
                connection.GetStream().CopyTo(received);
                data = received.ToArray();
            }
            return Reply();
        }

        public string Listing(string command)
        {
            byte[] data;
            // The 226 check makes a failed listing fail here rather than give empty text.
            Assert.StartsWith("226", Download(command, out data));
            return Encoding.UTF8.GetString(data);
        }

        public string Upload(string command, byte[] data)
        {
            // Disposing the connection closes it, which tells the server the upload is complete
            // before the final reply is awaited.
            using (TcpClient connection = Passive())
            {
                Assert.StartsWith("150", Send(command));
                connection.GetStream().Write(data, 0, data.Length);
            }
            return Reply();
        }

        public void Dispose()
        {
            control.Dispose();
        }
    }
}
