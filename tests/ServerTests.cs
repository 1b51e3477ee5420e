/*
 * Drives the shared server end to end over real sockets and checks reply codes, listing text and
 * the files left under Ftp.Root. The tests share one server, its folder tree, the access list and
 * the console log. Their order is not fixed, so each one makes the files it needs and checks only
 * what its own steps change. Where an error reply may leave lines unread, the command runs on a
 * session of its own. One test stops the server and starts it again for the tests that follow.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Xunit;

namespace FTP_server_3.Tests
{
    public class ServerTests
    {
        [Fact]
        public void StartsGreetsShowsItsAddressAndStopsOnEnter()
        {
            using (Session session = new Session(false))
            {
                Assert.Equal("220 Hi!", session.Greeting);
            }
            // The address line is printed when the page starts, and the captured log keeps it
            // however many tests ran before.
            Assert.Contains("ftp://" + HttpServer.FindIPAddress() + Environment.NewLine, Ftp.Log());
            // One newline on the given reader stands for Enter and stops the server; after that,
            // nothing listens on port 21.
            Ftp.Page.WaitForEnter(new StringReader(Environment.NewLine));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 21));
            // The context is cleared again for the same reason as in Ftp.Start, since this code
            // runs under xunit's context. The restart keeps the server up for the tests after this
            // one.
            SynchronizationContext.SetSynchronizationContext(null);
            Ftp.Page.server.Start();
        }

        [Fact]
        public void LoginRefusesAWrongPasswordAndCommandsUntilTheRightOne()
        {
            // Another user logged in on a second connection must not let this one in, because
            // login state belongs to each session.
            using (Session other = new Session())
            using (Session session = new Session(false))
            {
                Assert.StartsWith("530", session.Send("PWD"));
                Assert.StartsWith("331", session.Send("USER bob"));
                // After a wrong password the user name is kept, which is why PASS secret below
                // succeeds with no new USER.
                Assert.StartsWith("530", session.Send("PASS wrong"));
                // A failed PASS leaves the session refusing commands.
                Assert.StartsWith("530", session.Send("PWD"));
                Assert.StartsWith("230", session.Send("PASS secret"));
                Assert.StartsWith("257", session.Send("PWD"));
            }
        }

        [Fact]
        public void SessionCommandsAnswerAndQuitCloses()
        {
            using (Session session = new Session())
            {
                Assert.StartsWith("215", session.Send("SYST"));
                // FEAT and HELP come back as several lines, which Reply joins with \n. The
                // patterns pin the last listed line before the closing code line.
                Assert.Matches(@"^211-(.*\n)+ EPSV\n211 End$", session.Send("FEAT"));
                Assert.Matches(@"^214-(.*\n)+ NLST    STAT    SITE    MLSD    MLST\n214 ", session.Send("HELP"));
                // Commands that set the type, mode, structure and options are each answered with
                // 200, while an unknown command gets 502.
                foreach (string command in new[] { "NOOP", "TYPE I", "MODE S", "STRU F", "OPTS UTF8 ON" })
                {
                    Assert.StartsWith("200", session.Send(command));
                }
                Assert.StartsWith("502", session.Send("XYZ"));
                Assert.Equal("221 bye", session.Send("QUIT"));
                // After 221 the server closes the connection, so reading again gives null.
                Assert.Null(session.Reply());
            }
        }

        [Fact]
        public void RootListsEachSharedFolderAndTheCard()
        {
            using (Session session = new Session())
            {
                // At the root only the granted folders appear, in this order, with D:\ shown as
                // SDCARD. The pattern allows exactly these three lines, so neither the ungranted
                // Documents nor a granted folder that no longer exists may show up.
                Assert.Matches(@"^drwxr-xr-x .* Music\r\ndrwxr-xr-x .* Pictures\r\ndrwxr-xr-x .* SDCARD\r\n$", session.Listing("LIST"));
            }
        }

        [Fact]
        public void NavigationMovesAndAMissingFolderKeepsThePlace()
        {
            using (Session session = new Session())
            {
                Assert.StartsWith("250", session.Send("CWD /Music"));
                Assert.Equal("257 \"/Music\" is current directory", session.Send("PWD"));
                Assert.StartsWith("250", session.Send("CWD sub"));
                Assert.Equal("257 \"/Music/sub\" is current directory", session.Send("PWD"));
                // Going up from /Music/sub leaves /Music/ with a trailing slash, as the PWD after
                // the failed CWD shows.
                Assert.StartsWith("250", session.Send("CWD .."));
                // A folder that does not exist gives 550 and leaves the current folder as it was.
                Assert.StartsWith("550", session.Send("CWD missing"));
                Assert.Equal("257 \"/Music/\" is current directory", session.Send("PWD"));
                // CDUP from /Music/ reaches the root, and .. at the root stays there.
                Assert.StartsWith("250", session.Send("CDUP"));
                Assert.Equal("257 \"/\" is current directory", session.Send("PWD"));
                Assert.StartsWith("250", session.Send("CWD .."));
                Assert.Equal("257 \"/\" is current directory", session.Send("PWD"));
                // Documents exists on disk but was never granted, so CWD refuses it.
                Assert.StartsWith("550", session.Send("CWD /Documents"));
                // A name with no leading slash is taken relative to the current folder, here the
                // root.
                Assert.StartsWith("250", session.Send("CWD SDCARD"));
                Assert.Equal("257 \"/SDCARD\" is current directory", session.Send("PWD"));
            }
        }

        [Fact]
        public void ListingsShowFoldersAndFiles()
        {
            using (Session session = new Session())
            {
                session.Send("CWD /Music");
                // Folders come before files, each group in name order. The size column is 0 for
                // sub, 5 for a.txt ("hello") and 2 for b.txt ("bb"), and every line ends with
                // CRLF.
                Assert.Matches(@"^drwxr-xr-x 1 owner group +0 .* sub\r\n-rw-r--r-- 1 owner group +5 .* a.txt\r\n-rw-r--r-- 1 owner group +2 .* b.txt\r\n$", session.Listing("LIST"));
                Assert.Equal("sub\r\na.txt\r\nb.txt\r\n", session.Listing("NLST"));
                // A granted folder that is gone since.
                Directory.CreateDirectory(Ftp.Local("C/Data/Users/Public/Videos"));
                StorageApplicationPermissions.FutureAccessList.Add(StorageFolder.GetFolderFromPathAsync(@"C:\Data\Users\Public\Videos").Result);
                Directory.Delete(Ftp.Local("C/Data/Users/Public/Videos"));
                // MLSD gives the same items as size and type facts. It must still answer normally
                // with the stale Videos entry on the access list.
                Assert.Matches(@"^size=0;type=dir;.* sub\r\nsize=5;type=file;.* a.txt\r\nsize=2;type=file;.* b.txt\r\n$", session.Listing("MLSD"));
                // Above the granted folders only they are shown.
                Assert.StartsWith("250", session.Send("CWD C:/Data/Users/Public"));
                foreach (string command in new[] { "LIST", "NLST", "MLSD" })
                {
                    // At this level the listings show only the granted folders below, never the
                    // ungranted Documents beside them.
                    Assert.DoesNotContain("Documents", session.Listing(command));
                }
                // This is sent without opening a new passive connection, and the refusal arrives
                // as a second reply after 150.
                Assert.StartsWith("150", session.Send("MLSD /Documents"));
                Assert.StartsWith("550", session.Reply());
            }
        }

        [Fact]
        public void SizeAndMlstDescribeItemsAndRefuseMissingOnes()
        {
            using (Session session = new Session())
            {
                session.Send("CWD /Music");
                // The reply is 213 with the byte count: a.txt holds "hello", which is 5 bytes.
                Assert.Equal("213 5", session.Send("SIZE a.txt"));
                // MLST answers on the control connection in three lines, with the middle one
                // starting with a space.
                Assert.Matches(@"^250- MLST Ok\n size=5;type=file;.* a.txt\n250 End$", session.Send("MLST a.txt"));
                Assert.Contains(";type=dir;", session.Send("MLST sub"));
                // A missing file and a file outside the granted folders get the same refusals.
                foreach (string name in new[] { "missing.txt", "/Documents/secret.txt" })
                {
                    Assert.StartsWith("550", session.Send("SIZE " + name));
                    Assert.StartsWith("513", session.Send("MLST " + name));
                }
                // A name holding a colon is sent on a session of its own, since its error reply
                // may span more lines than Send reads.
                Assert.StartsWith("550", Session.Alone("SIZE :x"));
                Assert.StartsWith("513", Session.Alone("MLST :x"));
            }
        }

        [Fact]
        public void RetrSendsTheFileFromTheRestartPoint()
        {
            // The 300000 bytes come from a fixed seed, so each run sends the same content.
            byte[] song = new byte[300000];
            new Random(1).NextBytes(song);
            File.WriteAllBytes(Ftp.Local("D/song.bin"), song);
            using (Session session = new Session())
            {
                byte[] data;
                session.Send("CWD /SDCARD");
                Assert.StartsWith("226", session.Download("RETR song.bin", out data));
                Assert.Equal(song, data);
                // REST 1000 makes the next RETR start at byte 1000, so 299000 bytes arrive.
                Assert.StartsWith("350", session.Send("REST 1000"));
                Assert.StartsWith("226", session.Download("RETR song.bin", out data));
                Assert.Equal(song.Skip(1000), data);
                foreach (string name in new[] { "missing.bin", "/Documents/secret.txt" })
                {
                    // These transfers open with 150 before the failure, so the error comes as 426
                    // at the end.
                    Assert.StartsWith("426", session.Download("RETR " + name, out data));
                }
                // A file cut short while it is sent.
                using (FileStream large = File.Create(Ftp.Local("D/shrinks.bin")))
                {
                    // This makes 5 * 8388608 = 41943040 bytes of zeros, far more than the socket
                    // buffers hold.
                    large.SetLength(5 * 8388608);
                }
                using (TcpClient connection = session.Passive())
                {
                    // A small receive buffer keeps the server blocked writing while the file is
                    // emptied.
                    connection.ReceiveBufferSize = 65536;
                    Assert.StartsWith("150", session.Send("RETR shrinks.bin"));
                    Assert.Equal(0, connection.GetStream().ReadByte());
                    // StorageFile opens files with FileShare.ReadWrite and Delete, so this
                    // truncation succeeds while the server still has the file open. The server
                    // must then end with 426 rather than 226.
                    File.WriteAllText(Ftp.Local("D/shrinks.bin"), "");
                    connection.GetStream().CopyTo(Stream.Null);
                }
                Assert.StartsWith("426", session.Reply());
            }
            using (Session session = new Session())
            {
                byte[] data;
                // The name with a colon runs on a session of its own.
                Assert.StartsWith("426", session.Download("RETR :x", out data));
            }
        }

        [Fact]
        public void StorWritesAndReplacesAndAppeAppends()
        {
            string path = Ftp.Local("C/Data/Users/Public/Pictures/new.bin");
            // The 200000 bytes count 0 to 255 over and over, since (byte)i keeps the low eight
            // bits.
            byte[] first = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            using (Session session = new Session())
            {
                session.Send("CWD /Pictures");
                Assert.StartsWith("226", session.Upload("STOR new.bin", first));
                Assert.Equal(first, File.ReadAllBytes(path));
                // Replacing 200000 bytes with 5 must shorten the file, not just overwrite its
                // start.
                Assert.StartsWith("226", session.Upload("STOR new.bin", Encoding.ASCII.GetBytes("short")));
                // APPE adds to the end, giving "short-more".
                Assert.StartsWith("226", session.Upload("APPE new.bin", Encoding.ASCII.GetBytes("-more")));
                Assert.Equal("short-more", File.ReadAllText(path));
                Assert.StartsWith("426", session.Upload("STOR /Documents/secret.txt", Encoding.ASCII.GetBytes("x")));
                Assert.StartsWith("426", session.Upload("APPE /Documents/secret.txt", Encoding.ASCII.GetBytes("x")));
                // The refused writes must leave the ungranted file untouched.
                Assert.Equal("private", File.ReadAllText(Ftp.Local("C/Data/Users/Public/Documents/secret.txt")));
            }
            foreach (string command in new[] { "STOR :x", "APPE :x" })
            {
                using (Session session = new Session())
                {
                    // Each colon name runs on a fresh session.
                    Assert.StartsWith("426", session.Upload(command, Encoding.ASCII.GetBytes("x")));
                }
            }
        }

        [Fact]
        public void FoldersAndFilesAreMadeRenamedAndDeleted()
        {
            string pictures = Ftp.Local("C/Data/Users/Public/Pictures/");
            using (Session session = new Session())
            {
                session.Send("CWD /Pictures");
                Assert.StartsWith("257", session.Send("MKD made"));
                // This file is written straight to disk so that the rename below has to move a
                // folder with content.
                File.WriteAllText(pictures + "made/inside.txt", "x");
                Assert.StartsWith("350", session.Send("RNFR made"));
                Assert.StartsWith("250", session.Send("RNTO moved"));
                Assert.True(File.Exists(pictures + "moved/inside.txt"));
                // DELE takes a path through a subfolder, relative to /Pictures.
                Assert.StartsWith("250", session.Send("DELE moved/inside.txt"));
                Assert.False(File.Exists(pictures + "moved/inside.txt"));
                File.WriteAllText(pictures + "moved/more.txt", "x");
                // RMD removes a folder that still holds a file.
                Assert.StartsWith("250", session.Send("RMD moved"));
                Assert.False(Directory.Exists(pictures + "moved"));
                foreach (string command in new[] { "DELE missing.txt", "DELE /Documents/secret.txt", "MKD /Documents/made", "RMD /Documents", "RNFR /Documents/secret.txt" })
                {
                    // Missing and ungranted targets give 553 for each of these commands.
                    Assert.StartsWith("553", session.Send(command));
                }
                // Nothing on disk changed after those refusals.
                Assert.True(File.Exists(Ftp.Local("C/Data/Users/Public/Documents/secret.txt")));
                Assert.False(Directory.Exists(Ftp.Local("C/Data/Users/Public/Documents/made")));
            }
            foreach (string command in new[] { "MKD :x", "RNFR :x", "RMD :x", "DELE :x" })
            {
                Assert.StartsWith("553", Session.Alone(command));
            }
        }

        [Fact]
        public void PassiveAndActiveDataConnections()
        {
            using (Session session = new Session())
            {
                session.Send("CWD /Music");
                // The PASV reply carries the loopback address and the port as two numbers, high
                // and low.
                Match passive = Regex.Match(session.Send("PASV"), @"^227 Entering Passive Mode \(127,0,0,1,(\d+),(\d+)\)\.$");
                int port = int.Parse(passive.Groups[1].Value) * 256 + int.Parse(passive.Groups[2].Value);
                // EPSV reports the same port that PASV gave.
                Assert.Equal("229 Entering Extended Passive Mode (|||" + port + "|)", session.Send("EPSV"));
                // Four numbers give no port, so PORT is refused with 425.
                Assert.StartsWith("425", session.Send("PORT 127,0,0,1"));
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int back = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The client's port is split the same way: 50000 gives 195,80.
                Assert.StartsWith("200", session.Send("PORT 127,0,0,1," + back / 256 + "," + back % 256));
                // The connection is accepted before NLST is sent, so the server must connect as
                // soon as PORT is answered, not when the transfer starts.
                using (TcpClient connection = listener.AcceptTcpClient())
                {
                    Assert.StartsWith("150", session.Send("NLST"));
                    Assert.Equal("sub\r\na.txt\r\nb.txt\r\n", new StreamReader(connection.GetStream()).ReadToEnd());
                }
                // 226 comes after the data connection has been read to its end and closed.
                Assert.StartsWith("226", session.Reply());
                listener.Stop();
                // The session's passive port closes with it.
                Assert.Equal("221 bye", session.Send("QUIT"));
                Assert.Null(session.Reply());
                // After QUIT the passive port refuses connections too.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            }
        }

        [Fact]
        public void AborStopsALargeRetrAndTheNextOneWorks()
        {
            using (FileStream large = File.Create(Ftp.Local("D/large.bin")))
            {
                large.SetLength(5 * 8388608);
            }
            using (Session session = new Session())
            {
                byte[] data;
                session.Send("CWD /SDCARD");
                using (TcpClient connection = session.Passive())
                {
                    // A small window, so the server is held writing while this client does not read.
                    connection.ReceiveBufferSize = 65536;
                    Assert.StartsWith("150", session.Send("RETR large.bin"));
                    // Reading a first byte shows the transfer is running before ABOR is sent.
                    Assert.Equal(0, connection.GetStream().ReadByte());
                    // No reply is read here; both come after the data connection is drained: first
                    // the RETR's 426, then ABOR's own 226.
                    session.Write("ABOR");
                    // This gives the server time to act on ABOR while it is still blocked writing.
                    Thread.Sleep(500);
                    connection.GetStream().CopyTo(Stream.Null);
                }
                Assert.Equal("426 RETR Transfer aborted", session.Reply());
                Assert.Equal("226 ABOR ok", session.Reply());
                // The session stays usable afterwards, and an absolute path fetches a.txt from
                // another folder.
                Assert.StartsWith("226", session.Download("RETR /Music/a.txt", out data));
                Assert.Equal("hello", Encoding.ASCII.GetString(data));
            }
        }

        [Fact]
        public void TheLogShowsEachCommandAndReply()
        {
            using (Session session = new Session())
            {
                // XLOG is an unknown command, so both the command and its 502 reply should appear
                // in the log.
                session.Send("XLOG");
            }
            // The command's line, ending in " .", must be followed directly by a line that starts
            // with digits and carries the reply. The whole log is searched, so lines from other
            // tests do not matter.
            Assert.Matches(@" << XLOG \.\r?\n\d+ >> 502 Command not implemented", Ftp.Log());
        }
    }
}
