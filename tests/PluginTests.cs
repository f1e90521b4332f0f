/*
 * Tests that call the plug-in's exports directly with native pointer types, as the host does. Each
 * test instance writes one saved SkyDrive login named Drive into CloudWFX.ini in a fresh temp
 * folder. It then starts the plug-in and passes it a wincmd.ini path in that same folder, and the
 * plug-in reads and rewrites the INI file beside it. Files are placed through the library with the
 * same login. They are then listed, renamed, previewed and status-reported through the exports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Xunit;
using ZenraRex.CloudAPINet.Services;
using ZenraRex.CloudAPINet.Services.CloudGroup.Data;
using static Tests.StandIn;

namespace Tests
{
    /// <summary>
    /// The plug-in through its exports, called as the host calls them.
    /// </summary>
    public unsafe class PluginTests
    {
        delegate int ProgressProc(int pluginNr, char* sourceName, char* targetName, int percentDone);
        delegate void LogProc(int pluginNr, int msgType, char* logString);

        /// <summary>
        /// Collects every log line the plug-in sends, across all tests, since the delegates are
        /// static.
        /// </summary>
        static readonly List<string> logged = new List<string>();
        /// <summary>
        /// Never asks the plug-in to stop.
        /// </summary>
        static readonly ProgressProc progress = (nr, source, target, percent) => 0;
        static readonly LogProc log = (nr, type, text) => logged.Add(new string(text));

        readonly string login = Token("live").ToCode();
        /// <summary>
        /// A new folder per test instance, so tests do not share saved logins.
        /// </summary>
        readonly string ini = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "CloudWFX.ini");

        /// <summary>
        /// Starts the plug-in with one SkyDrive account, Drive, saved in its INI file.
        /// </summary>
        public PluginTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, JsonConvert.SerializeObject(new[] { new ServiceAuthentication { Name = "Drive", Service = CloudService.SkyDrive, Authentication = login } }));
            CloudWFX.FsInit(1, Marshal.GetFunctionPointerForDelegate(progress), Marshal.GetFunctionPointerForDelegate(log), IntPtr.Zero);
            // The struct starts zeroed, so the copied name, written without a terminator, still
            // ends in a zero byte; its size and version fields stay 0.
            FsDefaultParamStruct dps = new FsDefaultParamStruct();
            byte[] name = Encoding.Default.GetBytes(Path.Combine(Path.GetDirectoryName(ini), "wincmd.ini"));
            Marshal.Copy(name, 0, (IntPtr)dps.DefaultIniName, name.Length);
            CloudWFX.FsSetDefaultParams(&dps);
        }

        /// <summary>
        /// A folder of the account with the given files in it, put there through the library.
        /// </summary>
        string Folder(string name, params (string name, byte[] data)[] files)
        {
            CloudGroupAPI group = Group("Drive", CloudService.SkyDrive, login);
            group.CreateFolder(new Recorder(), "/Drive/" + name);
            foreach (var file in files)
                group.UploadFile(new Recorder(), TempFile(file.data), "/Drive/" + name + "/" + file.name);
            // Host paths use backslashes and start at the account, unlike the library's /Drive/
            // paths.
            return "\\Drive\\" + name;
        }

        static string[] List(string path)
        {
            List<string> entries = new List<string>();
            _WIN32_FIND_DATAW data;
            IntPtr handle;
            // fixed pins the string so the plug-in gets a stable pointer to its characters.
            fixed (char* folder = path)
                handle = CloudWFX.FsFindFirst(folder, &data);
            // A handle of -1 means there is nothing to list, giving an empty array.
            if (handle == new IntPtr(-1))
                return entries.ToArray();
            do
            {
                // Size and time come as high and low 32-bit halves; for example, 70000 sits wholly
                // in the low half with the high half 0.
                ulong size = ((ulong)data.nFileSizeHigh << 32) | data.nFileSizeLow;
                DateTime written = DateTime.FromFileTime(((long)data.ftLastWriteTime.dwHighDateTime << 32) | data.ftLastWriteTime.dwLowDateTime);
                // Listed times must be within the last hour.
                Assert.True(written > DateTime.Now.AddHours(-1));
                // Attribute bit 0x10 marks a folder; each entry reads as kind, name and size.
                entries.Add(((data.dwFileAttributes & 0x10) != 0 ? "folder " : "file ") + new string(data.cFileName) + " " + size);
            }
            while (CloudWFX.FsFindNext(handle, &data) != 0);
            CloudWFX.FsFindClose(handle);
            return entries.ToArray();
        }

        static int RenMov(string oldName, string newName, bool move, bool overwrite)
        {
            // Both names are pinned for the call, and null is passed for the remote info.
            fixed (char* from = oldName)
            fixed (char* to = newName)
                return CloudWFX.FsRenMovFile(from, to, move ? 1 : 0, overwrite ? 1 : 0, null);
        }

        [Fact]
        public void StartRestoresTheSavedLoginAndSavesItsChanges()
        {
            Assert.StartsWith("folder Drive ", Assert.Single(List("\\")));

            // 0 is FS_FILE_OK, and the new account name is written back to the INI file with the
            // same login.
            Assert.Equal(0, RenMov("\\Drive", "\\Renamed", true, false));
            ServiceAuthentication saved = Assert.Single(JsonConvert.DeserializeObject<List<ServiceAuthentication>>(File.ReadAllText(ini)));
            Assert.Equal("Renamed", saved.Name);
            Assert.Equal(login, saved.Authentication);
        }

        [Fact]
        public void ListsAFolderOfAnAccount()
        {
            string folder = Folder("listed", ("a.txt", new byte[5]), ("b.txt", new byte[70000]));
            Folder("listed/sub");
            // Folders list with size 0.
            Assert.Equal(new[] { "file a.txt 5", "file b.txt 70000", "folder sub 0" }, List(folder));
            Assert.Empty(List(folder + "\\sub"));
        }

        [Fact]
        public void RenMovFileAnswersAsTheHostExpects()
        {
            string folder = Folder("renmov", ("a.txt", new byte[1]), ("b.txt", new byte[2]));
            // Renaming onto itself gives 6 (FS_FILE_NOTSUPPORTED) and onto a used name without
            // overwrite gives 1 (FS_FILE_EXISTS). With overwrite, the move replaces b.txt with the
            // one-byte file.
            Assert.Equal(6, RenMov(folder + "\\a.txt", folder + "\\a.txt", true, false));
            Assert.Equal(1, RenMov(folder + "\\a.txt", folder + "\\b.txt", true, false));
            Assert.Equal(0, RenMov(folder + "\\a.txt", folder + "\\c.txt", true, false));
            Assert.Equal(0, RenMov(folder + "\\c.txt", folder + "\\b.txt", true, true));
            Assert.Equal(new[] { "file b.txt 1" }, List(folder));
        }

        [Fact]
        public void PreviewFitsTheThumbnailIntoTheBox()
        {
            string folder = Folder("preview", ("photo.png", AccountTests.Png(800, 600)), ("a.txt", new byte[1]));
            HBITMAP__* bitmap;
            // The 800 x 600 photo is asked for inside an 88 x 88 box.
            fixed (char* photo = folder + "\\photo.png")
                Assert.Equal(257, CloudWFX.FsGetPreviewBitmap(photo, 88, 88, &bitmap));
            // The 176 x 132 thumbnail, halved.
            using (Image image = Image.FromHbitmap((IntPtr)bitmap))
                Assert.Equal(new Size(88, 66), image.Size);
            // A text file gives 0 and no bitmap.
            fixed (char* text = folder + "\\a.txt")
                Assert.Equal(0, CloudWFX.FsGetPreviewBitmap(text, 88, 88, &bitmap));
        }

        [Fact]
        public void StatusInfoReachesTheHostLog()
        {
            fixed (char* folder = "\\Drive")
            {
                // A start (0) of operation 8, which the log names Delete multiple files, sets
                // Module1.disableReading. The matching end call (1) clears it.
                CloudWFX.FsStatusInfo(folder, 0, 8);
                Assert.Contains("Debug: [CloudWFX] StatusInfo():  Start [ Delete multiple files ]  \\Drive", logged);
                Assert.True(Module1.disableReading);
                CloudWFX.FsStatusInfo(folder, 1, 8);
                Assert.False(Module1.disableReading);
            }
        }

        [Fact]
        public void ResolveAssemblyLooksBesideTheRequestingAssembly()
        {
            Assembly plugin = typeof(CloudWFX).Assembly;
            // The requested name resolves to Newtonsoft.Json.dll in the folder of the requesting
            // assembly, and a name with no such file gives null.
            Assembly found = Module1.ResolveAssembly(null, new ResolveEventArgs("Newtonsoft.Json, Version=13.0.0.0, Culture=neutral", plugin));
            string beside = Path.Combine(Path.GetDirectoryName(new Uri(plugin.CodeBase).LocalPath), "Newtonsoft.Json.dll");
            Assert.Equal(beside, found == null ? null : new Uri(found.CodeBase).LocalPath);
            Assert.Null(Module1.ResolveAssembly(null, new ResolveEventArgs("Missing", plugin)));
        }
    }
}
