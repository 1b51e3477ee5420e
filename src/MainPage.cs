/*
 * Starts the HttpServer from command-line arguments: it optionally turns on a login and password,
 * adds each folder given to the app's future-access list, starts the server and prints its
 * address, then stops the server once a line is read from standard input.
 */
using System;
using System.IO;
using System.Linq;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace FTP_server_3
{
    // The phone app's page, run from the command line: [--login LOGIN PASSWORD] FOLDER...
    public sealed class MainPage
    {
        public static MainPage Current;
        public HttpServer server = new HttpServer();

        public MainPage(string[] args)
        {
            Current = this;
            int first = 0;
            // Login is turned on only when at least three arguments are given and the first is
            // exactly --login; otherwise every argument, even a lone --login, is taken as a
            // folder.
            if (args.Length >= 3 && args[0] == "--login")
            {
                server.usePassword = true;
                server.logintext = args[1];
                server.passwordtext = args[2];
                first = 3;
            }
            foreach (string folder in args.Skip(first))
            {
                StorageApplicationPermissions.FutureAccessList.Add(StorageFolder.GetFolderFromPathAsync(folder).Result);
            }
            server.Start();
            addDebugLog("ftp://" + HttpServer.FindIPAddress());
        }

        public void addDebugLog(string v)
        {
            Console.WriteLine(v);
        }

        // Stops the server on Enter.
        public void WaitForEnter(TextReader input)
        {
            input.ReadLine();
            server.Stop();
        }

        public static void Main(string[] args)
        {
            new MainPage(args).WaitForEnter(Console.In);
        }
    }
}
