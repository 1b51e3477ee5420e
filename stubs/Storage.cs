// Stand-in for the phone's Windows Runtime, not the real one: the Windows.Storage members that HttpServer.cs
// calls, done over System.IO. Paths stay Windows paths; drive X: is the folder X under the setting STORAGE_ROOT
// (default: the current directory), so C:\Data\Users\Public\Music is $STORAGE_ROOT/C/Data/Users/Public/Music.
#pragma warning disable CS1998
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum StorageItemTypes
    {
        None,
        File,
        Folder
    }

    public enum CreationCollisionOption
    {
        ReplaceExisting,
        OpenIfExists
    }

    public enum FileAccessMode
    {
        ReadWrite
    }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
        Task RenameAsync(string desiredName);
        Task<BasicProperties> GetBasicPropertiesAsync();
        bool IsOfType(StorageItemTypes type);
    }

    // What a file and a folder share: the Windows path the code sees, and the local path behind it.
    public abstract class StorageItem : IStorageItem
    {
        internal readonly string LocalPath;

        // Read from the drive letter on, as Path.GetFullPath on Linux puts the working directory before it;
        // .. goes up a folder, as on Windows, and not above the drive.
        internal StorageItem(string path)
        {
            int drive = path.IndexOf(":") - 1;
            string letter = path.Substring(drive, 1);
            if (!char.IsLetter(letter[0]))
            {
                throw new ArgumentException("The path is not valid: " + path);
            }
            List<string> parts = new List<string>();
            foreach (string part in path.Substring(drive + 2).Split('/', '\\').Where(part => part != "" && part != "."))
            {
                if (part != "..")
                {
                    parts.Add(part);
                }
                else if (parts.Count > 0)
                {
                    parts.RemoveAt(parts.Count - 1);
                }
            }
            Path = letter + @":\" + string.Join(@"\", parts);
            string root = Environment.GetEnvironmentVariable("STORAGE_ROOT") ?? Directory.GetCurrentDirectory();
            LocalPath = System.IO.Path.Combine(new[] { root, letter }.Concat(parts).ToArray());
        }

        public string Name
        {
            get
            {
                return System.IO.Path.GetFileName(LocalPath);
            }
        }

        public string Path { get; }

        public async Task<BasicProperties> GetBasicPropertiesAsync()
        {
            return new BasicProperties(IsOfType(StorageItemTypes.Folder) ? new DirectoryInfo(LocalPath) : new FileInfo(LocalPath));
        }

        public abstract bool IsOfType(StorageItemTypes type);

        public abstract Task RenameAsync(string desiredName);

        // A name below this folder, as on the phone: no part of it goes up.
        internal string Child(string name)
        {
            if (name.Split('/', '\\').Contains(".."))
            {
                throw new ArgumentException("The name is not valid: " + name);
            }
            return Path + @"\" + name;
        }

        // A new name stays in the same folder, as on the phone.
        internal string Renamed(string desiredName)
        {
            if (desiredName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
            {
                throw new ArgumentException("The name is not valid: " + desiredName);
            }
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(LocalPath), desiredName);
        }
    }

    public sealed class StorageFolder : StorageItem
    {
        private StorageFolder(string path) : base(path)
        {
        }

        public static async Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            StorageFolder folder = new StorageFolder(path);
            if (!Directory.Exists(folder.LocalPath))
            {
                throw new FileNotFoundException("No such folder: " + folder.Path);
            }
            return folder;
        }

        public async Task<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            return Directory.GetDirectories(LocalPath).OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => new StorageFolder(Path + @"\" + System.IO.Path.GetFileName(path))).ToList();
        }

        public async Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return Directory.GetFiles(LocalPath).OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => new StorageFile(Path + @"\" + System.IO.Path.GetFileName(path))).ToList();
        }

        public async Task<IStorageItem> GetItemAsync(string name)
        {
            StorageFolder folder = new StorageFolder(Child(name));
            if (Directory.Exists(folder.LocalPath))
            {
                return folder;
            }
            return await StorageFile.GetFileFromPathAsync(folder.Path);
        }

        public async Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            StorageFile file = new StorageFile(Child(desiredName));
            if (options == CreationCollisionOption.ReplaceExisting || !File.Exists(file.LocalPath))
            {
                File.Create(file.LocalPath).Dispose();
            }
            return file;
        }

        /// <summary>
        /// The option is ignored here. Directory.CreateDirectory keeps a folder that already
        /// exists, with its contents, so this acts as OpenIfExists even for ReplaceExisting, which
        /// in Windows replaces the existing folder.
        /// </summary>
        public async Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            StorageFolder folder = new StorageFolder(Child(desiredName));
            Directory.CreateDirectory(folder.LocalPath);
            return folder;
        }

        public async Task DeleteAsync()
        {
            Directory.Delete(LocalPath, true);
        }

        public override async Task RenameAsync(string desiredName)
        {
            Directory.Move(LocalPath, Renamed(desiredName));
        }

        public override bool IsOfType(StorageItemTypes type)
        {
            return type == StorageItemTypes.Folder;
        }
    }

    public sealed class StorageFile : StorageItem
    {
        internal StorageFile(string path) : base(path)
        {
        }

        public static async Task<StorageFile> GetFileFromPathAsync(string path)
        {
            StorageFile file = new StorageFile(path);
            if (!File.Exists(file.LocalPath))
            {
                throw new FileNotFoundException("No such file: " + file.Path);
            }
            return file;
        }

        public async Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            return new FileRandomAccessStream(new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        }

        public async Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return new FileRandomAccessStream(new FileStream(LocalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete));
        }

        public async Task DeleteAsync()
        {
            File.Delete(LocalPath);
        }

        public override async Task RenameAsync(string desiredName)
        {
            File.Move(LocalPath, Renamed(desiredName));
        }

        public override bool IsOfType(StorageItemTypes type)
        {
            return type == StorageItemTypes.File;
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(FileSystemInfo info)
        {
            Size = info is FileInfo file ? (ulong)file.Length : 0;
            DateModified = info.LastWriteTimeUtc;
            ItemDate = info.CreationTimeUtc;
        }

        public ulong Size { get; }
        public DateTimeOffset DateModified { get; }
        public DateTimeOffset ItemDate { get; }
    }
}

namespace Windows.Storage.AccessCache
{
    public struct AccessListEntry
    {
        public string Token;
        internal string Path;
    }

    // The folders the user granted, as the phone's folder picker adds them.
    public sealed class StorageItemAccessList
    {
        /// <summary>
        /// The list lives only in memory: it starts empty on each run and has no item limit. The
        /// Windows future-access list persists across app launches and holds at most 1000 items.
        /// </summary>
        private readonly List<AccessListEntry> entries = new List<AccessListEntry>();

        public string Add(IStorageItem file)
        {
            AccessListEntry entry = new AccessListEntry { Token = Guid.NewGuid().ToString(), Path = file.Path };
            lock (entries)
            {
                entries.Add(entry);
            }
            return entry.Token;
        }

        // A snapshot: CWD removes entries while it walks them.
        public IReadOnlyList<AccessListEntry> Entries
        {
            get
            {
                lock (entries)
                {
                    return entries.ToArray();
                }
            }
        }

        public Task<StorageFolder> GetFolderAsync(string token)
        {
            return StorageFolder.GetFolderFromPathAsync(Entries.First(entry => entry.Token == token).Path);
        }

        public void Remove(string token)
        {
            lock (entries)
            {
                entries.RemoveAll(entry => entry.Token == token);
            }
        }
    }

    public static class StorageApplicationPermissions
    {
        public static StorageItemAccessList FutureAccessList { get; } = new StorageItemAccessList();
    }
}
