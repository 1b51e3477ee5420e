/*
 * Runs an FTP server over WinRT sockets: a listener on port 21 accepts control connections, and
 * each one gets its own session loop and its own `transfer` object. The `transfer` object owns a
 * data-port listener (ports handed out from 33308 upward), the reply writer, the current
 * directory, the REST offset and the abort flag. The loop reads command lines byte by byte,
 * enforces the optional login, and dispatches the verbs. Data verbs run as fire-and-forget async
 * methods that wait until a passive connection or PORT supplies the data socket. File access is
 * limited by `Granted` to folders in FutureAccessList, and "SDCARD" is swapped with "D:" in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using FTP_server_3;
using Windows.ApplicationModel.Core;
using Windows.Networking.Connectivity;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;

/// <summary>
/// Accepts FTP control connections and runs one session loop per connection. Holds the optional
/// credentials and the counter that gives each session its data port.
/// </summary>
public class HttpServer
{
    /// <summary>
    /// Control-connection listener; it is created and bound to port 21 in Start and disposed in
    /// Stop.
    /// </summary>
    private StreamSocketListener mListener;
    /// <summary>
    /// Set before binding, so a second Start call returns at once instead of creating a second
    /// listener.
    /// </summary>
    private bool mIsActive;
    /// <summary>
    /// When true, every command except USER and PASS gets a 530 reply until the login and password
    /// the client sent both equal logintext and passwordtext. When false, any credentials are
    /// accepted.
    /// </summary>
    public bool usePassword = false;

    public bool IsActive
    {
        get
        {
            return mIsActive;
        }
    }
    /// <summary>
    /// Next data port to hand out. Each new control connection takes the current value and then
    /// increments it, so sessions get 33308, 33309 and so on. PASV later encodes this value as two
    /// bytes.
    /// </summary>
    public int port = 33308;

    /// <summary>
    /// Compared with the client's USER argument using string inequality, so the match is exact and
    /// case-sensitive.
    /// </summary>
    public string logintext;
    /// <summary>
    /// Compared with the client's PASS argument using the same exact, case-sensitive check as the
    /// login.
    /// </summary>
    public string passwordtext;

    /// <summary>
    /// Per-session state shared between the control loop and the data methods. It holds the reply
    /// writer for the control connection, the data socket, the FTP-style current directory (curDir)
    /// and its Windows path (fullPath), the current argument, the REST offset and the abort flag.
    /// Each data method closes the data socket and sets it to null when it finishes, so every
    /// transfer needs a fresh data connection.
    /// </summary>
    class transfer
    {
        /// <summary>
        /// Data port this session listens on; it is also used as the prefix of every log line.
        /// </summary>
        private int curPort; 
        public StreamSocketListener listener;
        /// <summary>
        /// Set before the bind in listen, so a repeated call does not create a second listener.
        /// </summary>
        private bool tIsActive;
        public bool IsActive
        {
            get
            {
                return tIsActive;
            }
        }

        /// <summary>
        /// Set by the control loop on ABOR. Data methods check it between entries or chunks; after
        /// closing the data socket they reset it and send "226 ABOR ok".
        /// </summary>
        public bool Abort = false;

        /// <summary>
        /// Writer on the control connection, assigned by the session loop right after construction.
        /// Out writes every reply through it, so Out must not be called before it is set.
        /// </summary>
        public DataWriter mWriter;
        /// <summary>
        /// Byte offset taken from REST. Only RETR uses it, and RETR resets it to 0, so an offset
        /// applies to a single download.
        /// </summary>
        public long Rest = 0;
        /// <summary>
        /// Slash-form directory as the client sees it, such as "/" or "/Music/". The value "/" is
        /// the virtual root built from the granted-folder list.
        /// </summary>
        public string curDir;
        /// <summary>
        /// Argument of the current command after "SDCARD" has been mapped to "D:". It is set to an
        /// empty string when the command has none.
        /// </summary>
        public string curArg;
        /// <summary>
        /// Windows path matching curDir. CWD keeps it with a trailing backslash so that prefix
        /// tests against granted folder paths line up.
        /// </summary>
        public string fullPath = @"C:\Data\Users\Public\";
        public string logString = "";

        public bool usePassword = false;

        /// <summary>
        /// Written by the listener callback or by PORT, and read by the wait loops in the data
        /// methods. It is volatile so those loops see the new value.
        /// </summary>
        volatile StreamSocket socket;
        /// <summary>
        /// Starts listening in the constructor, so the data listener is already being bound before
        /// the PASV or EPSV reply tells the client to connect.
        /// </summary>
        public transfer(int cP) { curPort = cP; listen(); }

        /// <summary>
        /// Forwards a message to the app page's debug log.
        /// </summary>
        public void log(string v)
        {
            MainPage.Current.addDebugLog(v);
        }

        /// <summary>
        /// Binds a listener to curPort. Each incoming connection is stored as the data socket; a
        /// later connection replaces the earlier one.
        /// </summary>
        public async void listen()
        {
            if (tIsActive)
            {
                return; 
            }
            log(curPort + " listen");
            tIsActive = true;
            listener = new StreamSocketListener();
            listener.Control.QualityOfService = SocketQualityOfService.Normal;
            listener.ConnectionReceived += Listener_ConnectionReceived;
            // BindServiceNameAsync takes the port as a string, so `curPort + ""` converts the
            // number to text.
            await listener.BindServiceNameAsync(curPort + "");

        }

        /// <summary>
        /// Handles active mode. The argument "h1,h2,h3,h4,p1,p2" gives the address and the port
        /// p1*256+p2. For example, fields 5 and 6 of "…,19,137" give 19*256+137 = 5001. The method
        /// connects out to that address and stores the result as the data socket.
        /// </summary>
        public async void PORT(string addr)
        {
            socket = new StreamSocket();
            try
            {
                string[] adr = addr.Split(',');
                int p1, p2;
                // A field that does not parse leaves 0. Fewer than six fields throws
                // IndexOutOfRangeException, which the catch reports as 425.
                int.TryParse(adr[4], out p1);
                int.TryParse(adr[5], out p2);
                // The first four comma fields are joined with dots to form the host name.
                await socket.ConnectAsync(new Windows.Networking.HostName(string.Format("{0}.{1}.{2}.{3}", adr[0], adr[1], adr[2], adr[3])), (p1 * 256 + p2) + "");
                // The 200 reply is sent only after the outbound connection succeeds, so the data
                // socket is already set when the next data command runs.
                Out("200 PORT command successfull");
                log(curPort + " connect");
            }
            catch (Exception e)
            {
                Out("425 PORT error: " + e.Message);
            }
        }

        /// <summary>
        /// Sends a Unix-style listing over the data connection and chooses one of three sources. At
        /// "/" it lists the top-level names of the granted folders. For a folder that opens and
        /// passes Granted, it lists its real subfolders and then its files. Otherwise it lists the
        /// next path segment of each granted folder below fullPath.
        /// </summary>
        public async void LIST()
        {
            // The preliminary 150 reply goes out on the control connection before the method waits
            // for the data connection.
            Out("150 Opening Binary mode data connection for file LIST");
            StorageFolder dir = null;
            log(curPort + " fullPath: " + fullPath);
            while (socket == null);
            // This local mWriter shadows the control-connection field, so listing lines go to the
            // data socket while Out keeps replying on the control connection. The writer is
            // created only after the wait above has seen a data socket.
            DataWriter mWriter = new DataWriter(socket.OutputStream);
            // Uses the en-US culture so month abbreviations come out in English, whatever the
            // device culture.
            CultureInfo provider = new CultureInfo("en-US");
            try
            {
                IList<string> Roots = new List<string>();
                // At the virtual root there is no real folder to enumerate, so the entries come
                // from FutureAccessList.
                if (curDir=="/")
                {
                    foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                    {
                        if (Abort)
                        {
                            break;
                        }
                        dir = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                        // Strips the public-root prefix and keeps the first segment. For example,
                        // "C:\Data\Users\Public\Music\Rock" gives "Music". For "D:\Photos" the
                        // prefix is absent, so splitting gives "D:", which is shown below as
                        // "SDCARD".
                        string path = dir.Path.Replace(@"C:\Data\Users\Public\", "").Split(@"\".ToCharArray())[0];
                        // Several granted folders can share a first segment; Roots makes that
                        // segment appear only once.
                        if (!Roots.Contains(path))
                        {
                            Roots.Add(path);
                            Windows.Storage.FileProperties.BasicProperties bp = await dir.GetBasicPropertiesAsync();
                            DateTime dt = bp.DateModified.UtcDateTime;
                            string curPD;
                            // Entries modified more than six months ago show the year, and newer
                            // ones show a time, in the manner of ls output.
                            if (DateTime.Now > dt.AddMonths(6))
                            {
                                curPD = dt.ToString(" MMM dd yyyy ", provider);
                            }
                            else
                            {
                                curPD = dt.ToString(" MMM dd hh:mm ", provider);
                            }
                            // Listing lines do not pass through Out, so the SDCARD mapping has to
                            // be applied here explicitly.
                            path = path.Replace("D:", "SDCARD");
                            // The fields are: permissions, link count, owner, group, size
                            // right-aligned in 12 characters, date, and name, ending in CRLF.
                            mWriter.WriteString("drwxr-xr-x   2 owner    group" + bp.Size.ToString().PadLeft(12) + curPD + path + "\r\n");
                            log(curPort + " >> drwxr-xr-x   2 owner    group" + bp.Size.ToString().PadLeft(12) + curPD + path);
                            path = null;                                
                        }
                    }
                    // The root branch buffers every line and commits them with one StoreAsync.
                    await mWriter.StoreAsync();
                }
                else
                {
                    // Becomes true when fullPath cannot be opened or Granted throws. This happens,
                    // for example, for a parent of a granted folder that is itself outside every
                    // grant.
                    bool bNoAccess = false;
                    try
                    {
                        dir = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(fullPath);
                        await Granted(dir.Path);
                    }
                    catch
                    {
                        bNoAccess = true;
                    }
                    if (bNoAccess)
                    {
                        foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                        {
                            StorageFolder folder;
                            folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                            string lPath = folder.Path;

                            // Lists only granted folders under fullPath and shows the segment just
                            // below it. For example, with fullPath "D:\" and a grant on
                            // "D:\Photos\2020", the remainder "Photos\2020" gives "Photos".
                            if (lPath.StartsWith(fullPath))
                            {
                                string[] splitted = lPath.Replace(fullPath, "").Split(@"\".ToCharArray());
                                string path = splitted[0];
                                if (!Roots.Contains(path))
                                {
                                    Roots.Add(path);
                                    // No properties are read for these virtual entries, so the
                                    // size is fixed at zero and the date is a fixed placeholder.
                                    mWriter.WriteString("drwxr-xr-x 1 owner group           0 Jan 01 1900 " + path + "\r\n");
                                    await mWriter.StoreAsync();
                                    log(curPort + " >> drwxr-xr-x 1 owner group           0 Jan 01 1900 " + path);
                                    path = null;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Folders are sent first and then files. Each line is stored as soon as it
                        // is written, so the client receives the listing progressively.
                        IReadOnlyList<StorageFolder> folders = await dir.GetFoldersAsync();
                        for (int i = 0; i < folders.Count; i++)
                        {
                            if (Abort)
                            {
                                break;
                            }
                            Windows.Storage.FileProperties.BasicProperties bp = await folders[i].GetBasicPropertiesAsync();
                            DateTime dt = bp.DateModified.UtcDateTime;
                            string curPD;
                            if (DateTime.Now > dt.AddMonths(6))
                            {
                                curPD = dt.ToString(" MMM dd yyyy ", provider);
                            }
                            else
                            {
                                curPD = dt.ToString(" MMM dd hh:mm ", provider);
                            }
                            mWriter.WriteString("drwxr-xr-x 1 owner group" + bp.Size.ToString().PadLeft(12) + curPD + folders[i].Name + "\r\n");
                            await mWriter.StoreAsync();
                            log(curPort + " >> drwxr-xr-x 1 owner group" + bp.Size.ToString().PadLeft(12) + curPD + folders[i].Name);
                        }
                        IReadOnlyList<StorageFile> files = await dir.GetFilesAsync();
                        for (int i = 0; i < files.Count; i++)
                        {
                            if (Abort)
                            {
                                break;
                            }

                            Windows.Storage.FileProperties.BasicProperties bp = await files[i].GetBasicPropertiesAsync();
                            DateTime dt = bp.DateModified.UtcDateTime;
                            string curPD;
                            if (DateTime.Now > dt.AddMonths(6))
                            {
                                curPD = dt.ToString(" MMM dd yyyy ", provider);
                            }
                            else
                            {
                                curPD = dt.ToString(" MMM dd hh:mm ", provider);
                            }
                            mWriter.WriteString("-rw-r--r-- 1 owner group" + bp.Size.ToString().PadLeft(12) + curPD + files[i].Name + "\r\n");
                            await mWriter.StoreAsync();
                            log(curPort + " >> -rw-r--r-- 1 owner group" + bp.Size.ToString().PadLeft(12) + curPD + files[i].Name);
                        }
                    }
                }
                // After an abort the writer is not flushed and the reply is 426. Otherwise the
                // data is flushed before 226 reports completion.
                if (Abort)
                {
                    Out("426 LIST aborted.");
                }
                else
                {
                    await mWriter.FlushAsync();
                    Out("226 LIST completed.");
                }
            }
            catch (Exception e)
            {
                // Any failure, including the Granted check during enumeration, is reported as 426
                // with the exception text.
                Out("426 LIST error: " + e.Message);
            }
            // The data socket is closed after every listing and set to null, so the next data
            // command waits for a new connection.
            socket.Dispose();
            socket = null;
            mWriter.Dispose();
            // ABOR is acknowledged only after the data connection has been closed, and the flag is
            // cleared for the next command.
            if (Abort)
            {
                Abort=false;
                Out("226 ABOR ok");
            }
        }

        /// <summary>
        /// Sends bare names, one per CRLF line, using the same three-way choice of source as LIST.
        /// </summary>
        public async void NLST()
        {
            Out("150 Opening Binary mode data connection for name list NLST");
            DateTime tmpt = DateTime.Now;
            // Unlike the other data methods, this wait gives up. Because of the integer division,
            // the test turns true once 6 whole seconds have passed, and the method returns with
            // only the 150 reply sent.
            while (socket == null)
            {
                if ((DateTime.Now.Ticks - tmpt.Ticks) / TimeSpan.TicksPerSecond > 5)
                {
                    return;
                }
            }
            StorageFolder dir = null;
            log(curPort + " fullPath: " + fullPath);
            // Local writer on the data socket; it shadows the control-connection field in the same
            // way as in LIST.
            DataWriter mWriter = new DataWriter(socket.OutputStream);
            try
            {
                IList<string> Roots = new List<string>();
                if (curDir == "/")
                {
                    foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                    {
                        if (Abort)
                        {
                            break;
                        }
                        dir = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                        // Takes the first segment below the public root, in the same way as the
                        // LIST root branch.
                        string path = dir.Path.Replace(@"C:\Data\Users\Public\", "").Split(@"\".ToCharArray())[0];
                        if (!Roots.Contains(path))
                        {
                            Roots.Add(path);
                            // Names here do not pass through Out, so "D:" is mapped to "SDCARD"
                            // explicitly.
                            path = path.Replace("D:", "SDCARD");
                            mWriter.WriteString(path + "\r\n");
                            log(curPort + " >> " + path);
                        }
                    }
                    await mWriter.StoreAsync();
                }
                else
                {
                    bool bNoAccess = false;
                    try
                    {
                        // If opening fullPath or the Granted check fails, the fallback below lists
                        // granted folders beneath fullPath.
                        dir = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(fullPath);
                        await Granted(dir.Path);
                    }
                    catch
                    {
                        bNoAccess = true;
                    }
                    if (bNoAccess)
                    {
                        foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                        {
                            StorageFolder folder;
                            folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                            string lPath = folder.Path;
                            // Prefix match against fullPath. The remainder's first segment becomes
                            // the listed name.
                            if (lPath.StartsWith(fullPath))
                            {
                                string[] splitted = lPath.Replace(fullPath, "").Split(@"\".ToCharArray());
                                string path = splitted[0];
                                if (!Roots.Contains(path))
                                {
                                    Roots.Add(path);
                                    mWriter.WriteString(path + "\r\n");
                                    await mWriter.StoreAsync();
                                    log(curPort + " >> " + path);
                                }
                            }
                        }
                    }
                    else
                    {
                        IReadOnlyList<StorageFolder> folders = await dir.GetFoldersAsync();
                        for (int i = 0; i < folders.Count; i++)
                        {
                            if (Abort)
                            {
                                break;
                            }
                            // Folder names first, each line stored at once, then file names.
                            mWriter.WriteString(folders[i].Name + "\r\n");
                            await mWriter.StoreAsync();
                            log(curPort + " >> " + folders[i].Name);
                        }
                        IReadOnlyList<StorageFile> files = await dir.GetFilesAsync();
                        for (int i = 0; i < files.Count; i++)
                        {
                            if (Abort)
                            {
                                break;
                            }

                            mWriter.WriteString(files[i].Name + "\r\n");
                            await mWriter.StoreAsync();
                            log(curPort + " >> " + files[i].Name);
                        }
                    }
                }
                // After an abort the reply is 426 without a flush. Otherwise the data is flushed
                // and 226 is sent.
                if (Abort)
                {
                    Out("426 NLST aborted.");
                }
                else
                {
                    await mWriter.FlushAsync();
                    Out("226 NLST completed.");
                }
            }
            catch (Exception e)
            {
                Out("426 NLST error: " + e.Message);
            }
            // Closes the data connection so the next data command needs a new one.
            socket.Dispose();
            socket = null;
            mWriter.Dispose();
            if (Abort)
            {
                Abort=false;
                Out("226 ABOR ok");
            }
        }

        /// <summary>
        /// Sends RFC 3659-style fact lines. Unlike LIST, it takes the path and directory as
        /// parameters, which shadow the fields, because the control loop resolves an optional
        /// argument without changing the session directory. The 150 reply is sent by the caller.
        /// </summary>
        public async void MLSD(string fullPath, string curDir)
        {
            while (socket == null) ;
            StorageFolder dir = null;
            // Local writer on the data socket; replies still go through the control-connection
            // field via Out.
            DataWriter mWriter = new DataWriter(socket.OutputStream);
            log(curPort + " fullPath: " + fullPath);
            try
            {
                IList<string> Roots = new List<string>();
                if (curDir == "/")
                {
                    foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                    {
                        if (Abort)
                        {
                            break;
                        }
                        dir = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                        // Same first-segment extraction below the public root as in LIST.
                        string path = dir.Path.Replace(@"C:\Data\Users\Public\", "").Split(@"\".ToCharArray())[0];
                        if (!Roots.Contains(path))
                        {
                            Roots.Add(path);
                            Windows.Storage.FileProperties.BasicProperties bp = await dir.GetBasicPropertiesAsync();
                            // The modify value carries a trailing "; ", so each fact list ends
                            // with a semicolon and a space before the name, as the MLSD line
                            // format needs.
                            string curPM = bp.DateModified.UtcDateTime.ToString(@"yyyyMMddHHmmss; ");
                            // ItemDate is reported as the create fact.
                            string curPC = bp.ItemDate.UtcDateTime.ToString(@"yyyyMMddHHmmss");
                            path = path.Replace("D:", "SDCARD");
                            // Each line has the form
                            // "size=N;type=dir;perm=cdeflmp;create=…;unique=nonono;modify=…;
                            // name". The unique fact is the same constant for every entry.
                            mWriter.WriteString("size=" + bp.Size + ";type=dir;perm=cdeflmp;create=" + curPC + ";unique=nonono;modify=" + curPM + path + "\r\n");
                            await mWriter.StoreAsync();
                            log(curPort + " >> size=" + bp.Size + ";type=dir;perm=cdeflmp;create=" + curPC + ";unique=nonono;modify=" + curPM + path);

                            path = null;
                        }
                    }
                    await mWriter.StoreAsync();
                }
                else
                {
                    bool bNoAccess = false;
                    try
                    {
                        dir = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(fullPath);
                        await Granted(dir.Path);
                    }
                    catch
                    {
                        bNoAccess = true;
                    }
                    if (bNoAccess)
                    {
                        foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                        {
                            StorageFolder folder;
                            folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                            string lPath = folder.Path;
                            // Granted folders below MFP are listed by their next segment, as in
                            // the LIST fallback.
                            if (lPath.StartsWith(fullPath))
                            {
                                string[] splitted = lPath.Replace(fullPath, "").Split(@"\".ToCharArray());
                                string path = splitted[0];
                                if (!Roots.Contains(path))
                                {
                                    Roots.Add(path);
                                    // Virtual entries have no properties read, so they get size 0
                                    // and fixed placeholder timestamps.
                                    mWriter.WriteString("size=0;type=dir;perm=cdeflmp;create=19000101000000;unique=nonono;modify=19000101000000 " + path + "\r\n");
                                    await mWriter.StoreAsync();
                                    log(curPort + " >> size=0;type=dir;perm=cdeflmp;create=19000101000000;unique=nonono;modify=19000101000000 " + path);
                                    path = null;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Real folders are reported with directory permissions; the files below
                        // use a different permission set.
                        IReadOnlyList<StorageFolder> folders = await dir.GetFoldersAsync();
                        for (int i = 0; i < folders.Count; i++)
                        {
                            if (Abort)
                            {
                                break;
                            }
                            Windows.Storage.FileProperties.BasicProperties bp = await folders[i].GetBasicPropertiesAsync();
                            string curPM = bp.DateModified.UtcDateTime.ToString(@"yyyyMMddHHmmss; ");
                            string curPC = bp.ItemDate.UtcDateTime.ToString(@"yyyyMMddHHmmss");
                            mWriter.WriteString("size=" + bp.Size + ";type=dir;perm=cdeflmp;create=" + curPC + ";unique=nonono;modify=" + curPM + folders[i].Name + "\r\n");
                            await mWriter.StoreAsync();
                            log(curPort + " >> size=" + bp.Size + ";type=dir;perm=cdeflmp;create=" + curPC + ";unique=nonono;modify=" + curPM + folders[i].Name);
                        }
                        IReadOnlyList<StorageFile> files = await dir.GetFilesAsync();
                        for (int i = 0; i < files.Count; i++)
                        {
                            if (Abort)
                            {
                                break;
                            }
                            Windows.Storage.FileProperties.BasicProperties bp = await files[i].GetBasicPropertiesAsync();
                            string curPM = bp.DateModified.UtcDateTime.ToString(@"yyyyMMddHHmmss; ");
                            string curPC = bp.ItemDate.UtcDateTime.ToString(@"yyyyMMddHHmmss");
                            // Files report type=file and perm=adfrw, where folders report type=dir
                            // and perm=cdeflmp.
                            mWriter.WriteString("size=" + bp.Size + ";type=file;perm=adfrw;create=" + curPC + ";unique=nonono;modify=" + curPM + files[i].Name + "\r\n");
                            await mWriter.StoreAsync();
                            log(curPort + " >> size=" + bp.Size + ";type=file;perm=adfrw;create=" + curPC + ";unique=nonono;modify=" + curPM + files[i].Name);
                        }
                    }
                }
                // An abort ends with 426 without a flush. Otherwise the data is flushed and 226 is
                // sent.
                if (Abort)
                {
                    Out("426 MLSD aborted.");
                }
                else
                {
                    await mWriter.FlushAsync();
                    Out("226 MLSD completed.");
                }
            }
            catch (Exception e)
            {
                Out("426 MLSD error: " + e.Message);
            }
            // Closes the data connection and clears it for the next transfer.
            socket.Dispose();
            socket=null;
            mWriter.Dispose();
            if (Abort)
            {
                Abort=false;
                Out("226 ABOR ok");
            }
        }

        /// <summary>
        /// Sends a file over the data connection. It resolves curArg to a Windows path, checks
        /// Granted, seeks to the REST offset, and writes the rest of the file in chunks of up to 8
        /// MiB.
        /// </summary>
        public async void RETR()
        {
            Out("150 Opening Binary mode data connection for RETR file");
            while (socket == null) ;
            DataWriter mWriter = null;
            try
            {
                string filePath;
                log(curPort + " curArg: " + curArg);
                // An argument containing ":" is cut from the character before the colon. For
                // example, "/D:/Music/a.mp3" has the colon at index 2, so Substring(1) gives
                // "D:/Music/a.mp3", which becomes "D:\Music\a.mp3". A leading "/" is appended to
                // the public root; anything else is relative to fullPath.
                if (curArg.Contains(":"))
                {
                    filePath = curArg.Substring(curArg.IndexOf(":") - 1).Replace("/", @"\");
                }
                else if (curArg.StartsWith(@"/"))
                {
                    filePath = @"C:\Data\Users\Public" + curArg;
                }
                else
                {
                    filePath = fullPath + "/" + curArg;
                }
                // Local writer on the data socket. It is created inside try, so it is still null
                // if the socket is unusable.
                mWriter = new DataWriter(socket.OutputStream);

                // GetFullPath turns forward slashes into backslashes and resolves "." and ".."
                // segments. For example, "C:\Data\Users\Public\Music\/a.mp3" becomes
                // "C:\Data\Users\Public\Music\a.mp3".
                filePath = Path.GetFullPath(filePath);
                log(curPort + " filename: " + filePath);
                StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(filePath);
                // Granted throws when the file lies outside every granted folder; the catch turns
                // that into a 426 reply.
                await Granted(file.Path);

                // 8388608 is 8 * 1024 * 1024 bytes, which is 8 MiB per chunk.
                int bufferSize = 8388608;
                IRandomAccessStreamWithContentType inputStream = await file.OpenReadAsync();
                // Remaining bytes are the file size minus the REST offset. For example, a 10 MiB
                // file with REST 4194304 leaves 6291456 bytes, which go out as one partial chunk.
                long filesize = (long)inputStream.Size;
                filesize -= Rest;
                Stream ins = inputStream.AsStreamForRead();

                // Seeks to the offset and then clears Rest, so the next RETR starts at 0. If Rest
                // is larger than the file, the remaining count is negative, the loop is skipped
                // and 226 is sent.
                ins.Position = this.Rest;
                Rest = 0;
                byte[] buf = new byte[bufferSize];
                log(curPort + " begin writing");
                while (filesize > 0)
                {
                    if (Abort)
                    {
                        break;
                    }
                    // Full chunks reuse buf. The final partial chunk gets an array of exactly its
                    // size, because WriteBytes sends the whole array. For example, 20971520 bytes
                    // go out as 8 MiB, 8 MiB, then 4194304 bytes.
                    if (filesize >= bufferSize)
                    {
                        // ReadExactly throws if the stream ends early, and the catch reports that
                        // as 426.
                        ins.ReadExactly(buf, 0, bufferSize);
                        filesize -= bufferSize;
                    }
                    else
                    {
                        uint fsize = Convert.ToUInt32(filesize);
                        buf = new byte[fsize];
                        ins.ReadExactly(buf, 0, (int)fsize);
                        filesize = 0;
                    }
                    mWriter.WriteBytes(buf);
                    // Each chunk is stored and flushed before the next read, so at most one chunk
                    // is held in the writer.
                    await mWriter.StoreAsync();
                    await mWriter.FlushAsync();
                }
                log(curPort + " end writing");
                if (Abort)
                {
                    Out("426 RETR Transfer aborted");
                }
                else
                {
                    Out("226 RETR Transfer complete");
                }
                // Clears the locals so the 8 MiB buffer is not referenced past the transfer.
                ins = null;
                buf = null;
            }
            catch (Exception e)
            {
                Out("426 RETR Transfer Error: " + e.Message);
            }
            socket.Dispose();
            socket = null;
            // The null check covers the case where an exception is thrown before the writer is
            // created.
            mWriter?.Dispose();
            if (Abort)
            {
                Abort=false;
                Out("226 ABOR ok");
            }
        }

        /// <summary>
        /// Receives an upload into a new or replaced file. It copies whatever the data connection
        /// delivers until the client closes it.
        /// </summary>
        public async void STOR()
        {
            Out("150 Opening Binary mode data connection for STOR file");
            while (socket == null) ;
            string filePath;
            // Reader on the data socket, created once the wait above has seen a connection.
            DataReader mReader = new DataReader(socket.InputStream);
            try
            {
                // Same resolution rule as RETR: a drive path from the colon, an absolute path
                // under the public root, or a path relative to fullPath.
                if (curArg.Contains(":"))
                {
                    filePath = curArg.Substring(curArg.IndexOf(":") - 1).Replace("/", @"\");
                }
                else if (curArg.StartsWith(@"/"))
                {
                    filePath = @"C:\Data\Users\Public" + curArg;
                }
                else
                {
                    filePath = fullPath + "/" + curArg;
                }
                filePath = Path.GetFullPath(filePath);
                log(curPort + " filename: " + filePath);
                // The parent folder must already exist, and Granted is checked on that folder
                // rather than on the file.
                StorageFolder folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(filePath));
                await Granted(folder.Path);
                // ReplaceExisting truncates any existing file. REST is not applied here, so an
                // upload always starts at byte 0.
                StorageFile file = await folder.CreateFileAsync(Path.GetFileName(filePath), CreationCollisionOption.ReplaceExisting);
                uint bufferSize = 8388608;

                IRandomAccessStream outputStream = await file.OpenAsync(FileAccessMode.ReadWrite);

                IBuffer outbuffer = null;
                // LoadAsync completes with whatever has arrived, up to bufferSize bytes. A result
                // of zero means the client closed the data connection, which ends the upload.
                await mReader.LoadAsync(bufferSize);
                uint filesize = mReader.UnconsumedBufferLength;
                while (filesize > 0)
                {
                    if (Abort)
                    {
                        break;
                    }
                    // Takes everything currently loaded, so the chunk size follows the network
                    // rather than the buffer size.
                    outbuffer = mReader.ReadBuffer(mReader.UnconsumedBufferLength);
                    await outputStream.WriteAsync(outbuffer);
                    await mReader.LoadAsync(bufferSize);
                    filesize = mReader.UnconsumedBufferLength;
                    await outputStream.FlushAsync();
                }
                // The file stream is closed before the reply. After an abort the file keeps the
                // bytes received so far.
                outputStream.Dispose();
                if (Abort)
                {
                    Out("426 STOR Transfer aborted");
                }
                else
                {
                    Out("226 STOR Transfer complete");
                }
                outputStream = null;
            }
            catch (Exception e)
            {
                Out("426 STOR Transfer Error: " + e.Message);
            }
            // Closes the data connection and clears the reference for the next data command.
            socket.Dispose();
            socket = null;
            mReader.Dispose();
            if (Abort)
            {
                Abort=false;
                Out("226 ABOR ok");
            }
        }

        /// <summary>
        /// Appends an upload to the end of a file. GetFileFromPathAsync requires the file to exist
        /// already.
        /// </summary>
        public async void APPE()
        {
            Out("150 Opening Binary mode data connection for APPEND file");
            while (socket == null) ;
            string filePath;
            DataReader mReader = new DataReader(socket.InputStream);
            try
            {
                // Same path resolution as RETR and STOR.
                if (curArg.Contains(":"))
                {
                    filePath = curArg.Substring(curArg.IndexOf(":") - 1).Replace("/", @"\");
                }
                else if (curArg.StartsWith(@"/"))
                {
                    filePath = @"C:\Data\Users\Public" + curArg;
                }
                else
                {
                    filePath = fullPath + "/" + curArg;
                }
                filePath = Path.GetFullPath(filePath);
                log(curPort + " filename: " + filePath);
                StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(filePath);
                // Granted is checked on the file itself before it is opened for writing.
                await Granted(file.Path);
                uint bufferSize = 8388608;
                IRandomAccessStream outputStream = await file.OpenAsync(FileAccessMode.ReadWrite);
                Stream os = outputStream.AsStreamForWrite();
                byte[] buf = new byte[bufferSize];

                await mReader.LoadAsync(bufferSize);
                uint filesize = mReader.UnconsumedBufferLength;

                while (filesize > 0)
                {
                    if (Abort)
                    {
                        break;
                    }
                    // When less than a full buffer arrived, bufferSize shrinks to that count,
                    // because ReadBytes fills the whole array. It stays shrunk, so later loads ask
                    // for at most that many bytes. For example, a first load of 65536 bytes limits
                    // every later chunk to 65536.
                    if (filesize < bufferSize)
                    {
                        bufferSize = filesize;
                        buf = new byte[bufferSize];
                    }
                    mReader.ReadBytes(buf);
                    // Positions at the old end and extends the length, so the write that follows
                    // fills the newly added region.
                    os.Seek(os.Length, SeekOrigin.Begin);
                    os.SetLength(os.Length + bufferSize);
                    os.Write(buf, 0, (int)bufferSize);
                    await os.FlushAsync();
                    await outputStream.FlushAsync();

                    await mReader.LoadAsync(bufferSize);
                    filesize = mReader.UnconsumedBufferLength;
                }
                // Both the wrapper stream and the underlying stream are closed before the reply.
                os.Dispose();
                outputStream.Dispose();
                if (Abort)
                {
                    Out("426 APPE Transfer aborted");
                }
                else
                {
                    Out("226 APPE Transfer complete");
                }
                outputStream = null;
                os = null;
                buf = null;
            }
            catch (Exception e)
            {
                Out("426 APPE Transfer Error: " + e.Message);
            }
            // Closes the data connection and clears it for the next transfer.
            socket.Dispose();
            socket = null;
            mReader.Dispose();
            if (Abort)
            {
                Abort=false;
                Out("226 ABOR ok");
            }
        }

        /// <summary>
        /// Sends one reply on the control connection. It maps "D:" to "SDCARD" and appends CRLF. It
        /// is async void, so callers do not wait for it, and a failed store is only logged.
        /// </summary>
        public async void Out(string WriteString)
        {
            // For example, a PWD reply containing "/D:/Music/" reaches the client as
            // "/SDCARD/Music/". The mapping also applies to exception text.
            WriteString = WriteString.Replace("D:", "SDCARD");
            mWriter.WriteString(WriteString + "\r\n");
            log(curPort + " >> " + WriteString);
            try
            {
                await mWriter.StoreAsync();
            }
            catch(Exception e)
            {
                log("Out ERROR: "+e.Message);
            }
        }

        /// <summary>
        /// Stores the accepted passive data connection; the wait loops in the data methods then
        /// continue with it.
        /// </summary>
        private void Listener_ConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            log(curPort + " OnConnection");
            socket = args.Socket;
        }
    }

    /// <summary>
    /// Binds the control listener to port 21. Each accepted connection runs
    /// mListener_ConnectionReceived.
    /// </summary>
    public async void Start()
    {
        if (mIsActive)
        {
            return;
        }
        mIsActive = true;
        mListener = new StreamSocketListener();
        mListener.Control.QualityOfService = SocketQualityOfService.Normal;
        mListener.ConnectionReceived += mListener_ConnectionReceived;
        await mListener.BindServiceNameAsync("21");
    }

    /// <summary>
    /// Disposes only the control listener. Sessions that are already running keep their own sockets
    /// and data listeners.
    /// </summary>
    public void Stop()
    {
        if (mIsActive)
        {
            mListener.Dispose();
            mIsActive = false;
        }
    }

    // Throws unless the path lies in a folder the user granted.
    static async System.Threading.Tasks.Task Granted(string path)
    {
        // Appending a backslash to both sides makes the prefix test stop at whole segments. For
        // example, "C:\A\Musical" does not match a grant on "C:\A\Music", but "C:\A\Music" itself
        // does. The comparison is ordinal, so case must match, and entries whose folder cannot be
        // opened are skipped.
        foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
        {
            try
            {
                StorageFolder folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                if ((path + @"\").StartsWith(folder.Path.TrimEnd('\\') + @"\", StringComparison.Ordinal))
                {
                    return;
                }
            }
            catch (Exception)
            {
            }
        }
        // Reached when no granted folder contains the path; callers let this exception become an
        // error reply.
        throw new UnauthorizedAccessException("Access is denied.");
    }

    /// <summary>
    /// Runs one control session. It takes the next data port, creates the session state, greets
    /// with 220, then reads and dispatches command lines until QUIT, an empty line or a closed
    /// connection.
    /// </summary>
    async void mListener_ConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
    {
        int curP = port;
        port++;
        // The constructor starts the data listener on curP right away.
        transfer trans = new transfer(curP);
        trans.log(curP + " mListener_ConnectionReceived");

        StreamSocket socket = args.Socket;
        DataReader mReader = new DataReader(socket.InputStream);
        // Gives the session the control writer, so Out replies go to this connection.
        trans.mWriter = new DataWriter(socket.OutputStream);
        trans.curDir = "/";
        // Commands and replies both use UTF-8, matching the UTF8 feature advertised by FEAT.
        mReader.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
        trans.mWriter.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;

        trans.Out("220 Hi!");

        byte curB = 0;
        string myS = "";
        bool bRet = false;
        // Item chosen by RNFR and kept across commands for RNTO.
        IStorageItem xf = null;

        // Dots become commas for the PASV reply; for example, an address "a.b.c.d" becomes
        // "a,b,c,d".
        string loc_addr = socket.Information.LocalAddress.DisplayName.Replace(".", ",");
        string curLogin = null;
        string curPassword = null;

        do
        {
            // Builds one line byte by byte. LF ends the line and CR is dropped, so "USER bob\r\n"
            // yields "USER bob".
            List<byte> data = new List<byte>();
            do
            {
                try
                {
                    // A load that returns no bytes means the client closed the connection; the
                    // session then closes its data listener and control socket.
                    await mReader.LoadAsync(1);
                    if (mReader.UnconsumedBufferLength > 0)
                    {
                        curB = mReader.ReadByte();
                    }
                    else
                    {
                        trans.log(curP + " return");
                        trans.listener.Dispose();
                        socket.Dispose();
                        socket = null;
                        return;
                    }
                }
                catch (Exception ee)
                {
                    // A read failure ends the session after closing only the data listener.
                    trans.log(curP + " #1 " + ee.Message);
                    trans.listener.Dispose();
                    return;
                }
                if (curB == 10)
                {
                    break;
                }
                if (curB != 13)
                {
                    data.Add(curB);
                }
            } while (true);
            var result = data.ToArray();
            myS = System.Text.Encoding.UTF8.GetString(result, 0, result.Length);
            trans.log(curP + " << " + myS + " .");
            // An empty line ends the loop in the same way as QUIT and goes on to the cleanup after
            // the loop.
            if (myS.Length == 0) break;

            // Splits at the first space only, so arguments keep their spaces. For example, "STOR
            // my file.txt" gives "STOR" and "my file.txt".
            string[] st = myS.Split(new char[] { ' ' }, 2);

            if (st[0] != "USER" && st[0] != "PASS")
            {
                if (this.usePassword)
                {
                    if (this.passwordtext != curPassword || this.logintext != curLogin)
                    {
                        trans.Out("530 not logged in.");
                        // Skips dispatch for this line; the loop condition is still false, so the
                        // next line is read.
                        continue;
                    }
                }
            }

            trans.curArg = "";

            if (st.Length > 1)
            {
                // Reverses Out's mapping. For example, "CWD /SDCARD/Music" becomes "/D:/Music".
                trans.curArg = st[1].Replace("SDCARD", "D:");
            }

            string xfPath = null;

            // Upper-casing lets lower-case verbs such as "list" match.
            switch (st[0].ToUpper())
            {
                case "USER":
                    trans.Out("331 User name okay");
                    // Stores the login for later checks. The password is kept, so the order of
                    // USER and PASS does not matter to the check.
                    curLogin =  trans.curArg;
                    break;
                case "PASS":
                    curPassword =  trans.curArg;
                    // With usePassword off, any PASS gets 230.
                    if (this.usePassword)
                    {
                        if (this.passwordtext != curPassword || this.logintext != curLogin)
                        {
                            trans.Out("530 not logged in");
                            continue;
                        }
                    }
                    trans.Out("230 user logged in");
                    break;
                // Matches a verb that starts with U+FEFF. The UTF-8 decoding above keeps that
                // character when a line begins with the bytes EF BB BF. Both ABOR cases only set
                // the flag; the running data method sends the replies.
                case "\uFEFFABOR":
                    trans.Abort = true;
                    break;
                case "ABOR":
                    trans.Abort = true;
                    break;
                // Only the reply text changes; every transfer is binary whatever TYPE says.
                case "TYPE":
                    if (trans.curArg == "I")
                    {
                        trans.Out("200 Binary mode");
                    }
                    else
                    {
                        trans.Out("200 ASCII mode");
                    }
                    break;
                case "MODE":
                    trans.Out("200 Mode set to S");
                    break;
                case "REST":
                    // TryParse sets Rest to 0 on text that does not parse. The reply echoes the
                    // argument as given.
                    long.TryParse(trans.curArg, out trans.Rest);
                    trans.Out("350 Restarting at " + trans.curArg + ". Send STOR or RET");
                    break;
                case "STRU":
                    trans.Out("200 Structure set to F");
                    break;
                case "OPTS":
                    trans.Out("200 OPTS good");
                    break;
                case "HELP":
                    if (st.Length > 1)
                    {
                        trans.Out("200 Direct comments to feedback@mail.example");
                        break;
                    }
                    // Multi-line reply: the first line starts with "214-" and the last with "214
                    // ". It is sent as one Out call with CRLFs embedded.
                    trans.Out("214-The following commands are recognized:\r\n" +
                        " CWD     XCWD    CDUP    XCUP    SMNT*   QUIT    PORT    PASV\r\n" +
                        " EPRT    EPSV    ALLO*   RNFR    RNTO    DELE    MDTM    RMD\r\n" +
                        " XRMD    MKD     XMKD    PWD     XPWD    SIZE    SYST    HELP\r\n" +
                        " NOOP    FEAT    OPTS    AUTH*   CCC*    CONF*   ENC*    MIC*\r\n" +
                        " PBSZ*   PROT*   TYPE    STRU    MODE    RETR    STOR    STOU\r\n" +
                        " APPE    REST    ABOR    USER    PASS    ACCT*   REIN*   LIST\r\n" +
                        " NLST    STAT    SITE    MLSD    MLST\r\n" +
                        "214 Direct comments to feedback@mail.example");
                    break;
                case "SYST":
                    trans.Out("215 Windows Phone UTF8");
                    break;
                case "FEAT":
                    trans.Out("211- Extensions supported:\r\n" +
                        " SIZE\r\n" +
                        " MLST size*,create,modify*,perm,media-type\r\n" +
                        " MLSD\r\n" +
                        " UTF8\r\n" +
                        " REST STREAM\r\n" +
                        " EPSV\r\n" +
                        "211 End");
                    break;
                case "PWD":
                    // Reports curDir, which Out shows with "D:" replaced by "SDCARD".
                    trans.Out("257 \"" + trans.curDir + "\" is current directory");
                    break;
                case "PASV":
                    // The port is sent as two bytes. For example, 33308 / 256 = 130 and 33308 %
                    // 256 = 28, giving "…,130,28", since 130*256+28 = 33308. The listener is
                    // already bound, so nothing else is done here.
                    trans.Out( "227 Entering Passive Mode (" + loc_addr + "," + curP/256 + "," + curP%256 + ")." );  
                    break;
                case "EPSV":
                    // Extended passive mode gives only the port; the client reuses the control
                    // connection's address.
                    trans.Out("229 Entering Extended Passive Mode (|||" + curP + "|)");  
                    break;
                case "PORT":
                    // PORT runs asynchronously and sends its own 200 or 425 reply.
                    trans.PORT(trans.curArg);
                    break;
                case "CDUP":
                    // Drops the last segment. "/Music/Rock" trims to "/Music/Roc"; its last "/" is
                    // at index 6, and Remove(7) gives "/Music/". "/Music/Rock/" also gives
                    // "/Music/". "/" yields "", which is reset to "/".
                    trans.curDir = trans.curDir.Remove(trans.curDir.Remove(trans.curDir.Length - 1).LastIndexOf("/") + 1);
                    if (trans.curDir == "")
                    {
                        trans.curDir = "/";
                    }

                    if (trans.curDir.Contains(":"))
                    {
                        // For example, "/D:/Music/" gives "D:/Music/", which the next line turns
                        // into "D:\Music\".
                        trans.fullPath = trans.curDir.Substring(trans.curDir.IndexOf(":") - 1);
                    }
                    else
                    {
                        trans.fullPath = @"C:\Data\Users\Public" + trans.curDir;
                    }
                    // CDUP does no access check and replies with success in every case.
                    trans.fullPath = trans.fullPath.Replace("/", @"\").Replace(@"\\", @"\");
                    trans.Out("250 CDUP command successful.");
                    break;
                // Creates a folder whose parent has passed Granted. OpenIfExists means an existing
                // folder also gets 257.
                case "MKD":
                    try
                    {
                        if (trans.curArg.Contains(":"))
                        {
                            xfPath = trans.curArg.Substring(trans.curArg.IndexOf(":") - 1).Replace("/", @"\");
                        }
                        else
                        {
                            if (Path.IsPathRooted(trans.curArg))
                            {
                                xfPath = @"C:\Data\Users\Public" + trans.curArg;
                            }
                            else
                            {
                                xfPath = trans.fullPath + "/" + trans.curArg;
                            }
                        }
                        if (xfPath.Contains(":"))
                        {
                            xfPath = xfPath.Substring(xfPath.IndexOf(":") - 1);
                        }
                        // GetDirectoryName and GetFileName split the built path into the parent
                        // that must exist and the new folder's name.
                        StorageFolder folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(xfPath));
                        await Granted(folder.Path);
                        await folder.CreateFolderAsync(Path.GetFileName(xfPath), CreationCollisionOption.OpenIfExists);
                        trans.Out("257 Ok");
                    }
                    catch (Exception e)
                    {
                        trans.Out("553 ERROR: " + e.Message);
                    }
                    break;
                // Finds the item to rename and checks Granted on it, then keeps it in xf for RNTO.
                case "RNFR":
                    try
                    {
                        if (trans.curArg.Contains(":"))
                        {
                            xfPath = trans.curArg.Substring(trans.curArg.IndexOf(":") - 1);
                        }
                        else
                        {
                            if (Path.IsPathRooted(trans.curArg))
                            {
                                xfPath = @"C:\Data\Users\Public" + trans.curArg;
                            }
                            else
                            {
                                xfPath = trans.fullPath + "/" + trans.curArg;
                            }
                        }
                        if (xfPath.Contains(":"))
                        {
                            xfPath = xfPath.Substring(xfPath.IndexOf(":") - 1);
                        }
                        StorageFolder folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(xfPath));
                        // GetItemAsync finds either a file or a folder, so RNFR works on both.
                        IStorageItem item = await folder.GetItemAsync(Path.GetFileName(xfPath));
                        await Granted(item.Path);
                        xf = item;
                        trans.Out("350 Are you kidding?");
                    }
                    catch (Exception e)
                    {
                        trans.Out("553 ERROR: " + e.Message);
                    }
                    break;
                // RenameAsync takes a new name rather than a path, so the item stays in its
                // folder. If no RNFR has succeeded, xf is null, the call throws and the reply is
                // 553.
                case "RNTO":
                    try
                    {
                        await xf.RenameAsync(trans.curArg);
                        trans.Out("250 Done!");
                    }
                    catch (Exception e)
                    {
                        trans.Out("553 ERROR: " + e.Message);
                    }
                    break;
                // Deletes a folder after Granted confirms it lies inside a granted folder.
                case "RMD":
                    try
                    {
                        if (trans.curArg.Contains(":"))
                        {
                            xfPath = trans.curArg.Substring(trans.curArg.IndexOf(":") - 1);
                        }
                        else
                        {
                            if (Path.IsPathRooted(trans.curArg))
                            {
                                xfPath = @"C:\Data\Users\Public" + trans.curArg;
                            }
                            else
                            {
                                xfPath = trans.fullPath + "/" + trans.curArg;
                            }
                        }
                        if (xfPath.Contains(":"))
                        {
                            xfPath = xfPath.Substring(xfPath.IndexOf(":") - 1);
                        }
                        // Normalises separators before opening. For example, "D:\Music\" + "/" +
                        // "Old" = "D:\Music\/Old", which becomes "D:\Music\\Old" and then
                        // "D:\Music\Old".
                        StorageFolder folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(xfPath.Replace("/", @"\").Replace(@"\\", @"\"));
                        await Granted(folder.Path);
                        await folder.DeleteAsync();
                        trans.Out("250 Ok");
                    }
                    catch (Exception e)
                    {
                        trans.Out("553 ERROR: " + e.Message);
                    }
                    break;
                // Deletes a file using the same resolution and normalisation as RMD.
                case "DELE":
                    try
                    {
                        if (trans.curArg.Contains(":"))
                        {
                            xfPath = trans.curArg.Substring(trans.curArg.IndexOf(":") - 1);
                        }
                        else
                        {
                            if (Path.IsPathRooted(trans.curArg))
                            {
                                xfPath = @"C:\Data\Users\Public" + trans.curArg;
                            }
                            else
                            {
                                xfPath = trans.fullPath + "/" + trans.curArg;
                            }
                        }
                        StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(xfPath.Replace("/", @"\").Replace(@"\\", @"\"));
                        await Granted(file.Path);
                        await file.DeleteAsync();
                        trans.Out("250 Ok");
                    }
                    catch (Exception e)
                    {
                        trans.Out("553 ERROR: " + e.Message);
                    }
                    break;
                // Saves the old directory and path so a failed check can restore them.
                case "CWD":
                    string DirOld = trans.curDir;
                    string FullPathOld = trans.fullPath;
                    // IsPathRooted is true for arguments beginning with "/", so such arguments
                    // replace curDir outright.
                    if (Path.IsPathRooted(trans.curArg))
                    {
                        trans.curDir = trans.curArg;
                    }
                    else
                    {
                        if (trans.curArg == "..")
                        {
                            // Same segment removal as CDUP, with "" reset to "/".
                            trans.curDir = trans.curDir.Remove(trans.curDir.Remove(trans.curDir.Length - 1).LastIndexOf("/") + 1);
                            if (trans.curDir == "")
                            {
                                trans.curDir = "/";
                            }
                        }
                        else
                        {
                            // Joins the argument with one slash. "/" + "Music" gives "/Music", and
                            // "/Music/" + "Rock" gives "/Music/Rock".
                            trans.curDir = (trans.curDir + "/").Replace("//", "/") + trans.curArg;
                        }
                    }
                    if (trans.curDir.Contains(":"))
                    {
                        trans.fullPath = trans.curDir.Substring(trans.curDir.IndexOf(":") - 1);
                    }
                    else
                    {
                        trans.fullPath = @"C:\Data\Users\Public" + trans.curDir;
                    }
                    // Adds the trailing backslash the prefix tests need. For example, "/Music"
                    // becomes "C:\Data\Users\Public\Music\".
                    trans.fullPath = (trans.fullPath + @"\").Replace("/", @"\").Replace(@"\\", @"\");
                    bool bExist = false;
                    // The public root is always accepted without a check.
                    if (trans.fullPath != @"C:\Data\Users\Public\")
                    {
                        foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                        {
                            try
                            {
                                StorageFolder folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                                // A granted folder at or below the target makes it navigable. For
                                // example, fullPath "D:\" with a grant on "D:\Photos" passes
                                // because "D:\Photos\" starts with "D:\".
                                if ((folder.Path + @"\").StartsWith(trans.fullPath))
                                {
                                    bExist = true;
                                }
                            }
                            catch (Exception)
                            {
                                // Entries whose folder can no longer be opened are removed from
                                // FutureAccessList, which changes the stored grants.
                                StorageApplicationPermissions.FutureAccessList.Remove(entry.Token);
                            }
                        }
                    }
                    try
                    {
                        // With no granted folder below it, the target must open and pass Granted;
                        // otherwise the old state is restored with a 550 reply.
                        if (trans.fullPath != @"C:\Data\Users\Public\" && !bExist)
                        {
                            StorageFolder curFile = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(trans.fullPath);
                            await Granted(curFile.Path);
                        }
                        trans.Out("250 CWD command successful.");
                    }
                    catch (Exception e)
                    {
                        trans.curDir = DirOld;
                        trans.fullPath = FullPathOld;
                        trans.Out("550 ERROR: " + e.Message);
                    }
                    break;
                // Replies 213 with the file's size in bytes after resolving the path and checking
                // Granted.
                case "SIZE":
                    try
                    {
                        if (trans.curArg.Contains(":"))
                        {
                            xfPath = trans.curArg.Substring(trans.curArg.IndexOf(":") - 1);
                        }
                        else
                        {
                            if (Path.IsPathRooted(trans.curArg))
                            {
                                xfPath = @"C:\Data\Users\Public" + trans.curArg;
                            }
                            else
                            {
                                xfPath = trans.fullPath + "/" + trans.curArg;
                            }
                        }
                        StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(xfPath.Replace("/", @"\").Replace(@"\\", @"\"));
                        await Granted(file.Path);
                        Windows.Storage.FileProperties.BasicProperties bp = await file.GetBasicPropertiesAsync();
                        trans.Out("213 " + bp.Size);
                    }
                    catch (Exception e)
                    {
                        trans.Out("550 ERROR: " + e.Message);
                    }
                    break;
                case "MLST":

                    try
                    {
                        if (trans.curArg.Contains(":"))
                        {
                            xfPath = trans.curArg.Substring(trans.curArg.IndexOf(":") - 1);
                        }
                        else
                        {
                            if (Path.IsPathRooted(trans.curArg))
                            {
                                xfPath = @"C:\Data\Users\Public" + trans.curArg;
                            }
                            else
                            {
                                xfPath = trans.fullPath + "/" + trans.curArg;
                            }
                        }
                        StorageFolder folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(xfPath));
                        IStorageItem item = await folder.GetItemAsync(Path.GetFileName(xfPath));
                        await Granted(item.Path);
                        Windows.Storage.FileProperties.BasicProperties bp = await item.GetBasicPropertiesAsync();
                        string curPM = bp.DateModified.UtcDateTime.ToString(@"yyyyMMddHHmmss; ");
                        // Ends in ";" with no space because "modify=" follows directly.
                        string curPC = bp.ItemDate.UtcDateTime.ToString(@"yyyyMMddHHmmss;");
                        string curPS, curPP;
                        if (item.IsOfType(StorageItemTypes.Folder))
                        {
                            curPS = ";type=dir;";
                            curPP = "perm=cdeflmp;";
                        }
                        else
                        {
                            curPS = ";type=file;";
                            curPP = "perm=adfrw;";
                        }
                        // The lines are "250- MLST Ok", then a fact line starting with a space,
                        // then "250 End".
                        trans.Out("250- MLST Ok" + "\r\n size=" + bp.Size + curPS + curPP + "create=" + curPC + "modify=" + curPM + item.Name + "\r\n250 End");
                    }
                    catch (Exception e)
                    {
                        trans.Out("513 ERROR: " + e.Message);
                    }
                    break;
                // LIST and NLST run without being awaited, so the loop keeps reading commands and
                // can receive ABOR during a transfer.
                case "LIST":
                    trans.LIST();
                    break;
                case "NLST":
                    trans.NLST();
                    break;
                // Resolves an optional argument into the local MFD and MFP, leaving the session
                // directory unchanged. It applies the same access test as CWD, and on failure
                // sends 550 and skips the listing.
                case "MLSD":
                    trans.Out("150 Opening Binary mode data connection for MLSD");
                    string MFD = trans.curDir;
                    string MFP = trans.fullPath;
                    if (st.Length > 1)
                    {
                        if (Path.IsPathRooted(trans.curArg))
                        {
                            MFD = trans.curArg;
                        }
                        else
                        {
                            if (trans.curArg == "..")
                            {
                                MFD = MFD.Remove(MFD.Remove(MFD.Length - 1).LastIndexOf("/") + 1);
                            }
                            else
                            {
                                MFD = (MFD + "/").Replace("//", "/") + trans.curArg;
                            }
                        }
                        if (MFD.Contains(":"))
                        {
                            MFP = MFD.Substring(MFD.IndexOf(":") - 1);
                        }
                        else
                        {
                            MFP = @"C:\Data\Users\Public" + MFD;
                        }
                        MFP = (MFP + @"\").Replace("/", @"\").Replace(@"\\", @"\");
                    }
                    bool bE = false;
                    bool err = false;
                    if (MFP != @"C:\Data\Users\Public\")
                    {
                        foreach (AccessListEntry entry in StorageApplicationPermissions.FutureAccessList.Entries)
                        {
                            try
                            {
                                StorageFolder folder = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                                if ((folder.Path + @"\").StartsWith(MFP))
                                {
                                    bE = true;
                                }
                            }
                            catch (Exception)
                            {
                                StorageApplicationPermissions.FutureAccessList.Remove(entry.Token);
                            }
                        }
                        if (!bE)
                        {
                            try
                            {
                                StorageFolder curFile = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(MFP);
                                await Granted(curFile.Path);
                            }
                            catch (Exception e)
                            {
                                trans.Out("550 ERROR: " + e.Message);
                                err = true;
                            }
                        }
                    }
                    if (err)
                    {
                        break;
                    }
                    // The resolved paths are passed as arguments, so the listing uses them instead
                    // of the session fields.
                    trans.MLSD(MFP, MFD);
                    MFD = null;
                    MFP = null;
                    break;
                case "RETR":
                    trans.RETR();
                    break;
                case "STOR":
                    trans.STOR();
                    break;
                case "APPE":
                    trans.APPE();
                    break;
                // The loop exits after this iteration, and the cleanup below closes the data
                // listener and control socket.
                case "QUIT":
                    bRet = true;
                    trans.Out("221 bye");
                    break;
                case "NOOP":
                    trans.Out("200 You NOOP");
                    break;
                // Any verb not listed here gets 502.
                default:
                    trans.Out("502 Command not implemented, superfluous at this site");
                    break;
            }
            st = null;
        } while (!bRet);
        // Closes the session's data listener and control socket after QUIT or an empty line.
        trans.listener.Dispose();
        socket.Dispose();
        socket = null;
    }

/// <summary>
/// Picks one local address string from adapters whose IANA interface type is 71 or 6. IPv4
/// addresses are preferred, and IPv6 ones are wrapped in brackets.
/// </summary>
public static 
    string FindIPAddress ()
        {
        List <string> s = new List <string>();
        List <string> x = new List <string>();

        foreach (var item in NetworkInformation.GetHostNames())
            {
            if (item.IPInformation != null)
                {
                // Host names without IP information are skipped before this test.
                if (item.IPInformation.NetworkAdapter.IanaInterfaceType == 71 || item.IPInformation.NetworkAdapter.IanaInterfaceType == 6)
                    {
                    var name = item.DisplayName;
                    if (item.Type == Windows.Networking.HostNameType.Ipv4)
                        {
                        s.Add (name);
                        }     
                    else
                        {
                        x.Add (name);
                        }
                    }
                }
            }
        // IPv6 is used only when no IPv4 address was found. With several candidates, the last one
        // found is returned; for example, with two IPv4 entries the second wins.
        if (s.Count < 1)
            {
            if (x.Count < 1)
                {
                // Returns null when no matching adapter has an address.
                return null;
                }
            else if (x.Count == 1)
                {
                return "[" + x[0] + "]";
                }
            else
                {
                return "[" + x[x.Count - 1] + "]";
                }
            }
        else if (s.Count == 1)
            {
            return s [0];
            }
        else
            {
            return s [s.Count - 1];
            }
        }
}
