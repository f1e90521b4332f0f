using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Services;
using static Tests.StandIn;

namespace Tests
{
    /// <summary>
    /// What every kind of account does, through a group holding one account restored from a saved
    /// login; each kind runs these in its own class.
    /// </summary>
    public abstract class AccountTests
    {
        protected readonly string account, server;
        protected readonly CloudService service;
        protected readonly CloudGroupAPI group;
        /// <summary>
        /// Temp file with the five UTF-8 bytes of "hello", so an uploaded copy lists with size 5
        /// and downloads back as the same text.
        /// </summary>
        protected readonly string text = TempFile(Encoding.UTF8.GetBytes("hello"));

        /// <summary>
        /// Group paths start with the account name, so account is both the name given to the
        /// restored account and the first segment of every path the tests use.
        /// </summary>
        protected AccountTests(string account, CloudService service, string server)
        {
            this.account = account;
            this.service = service;
            this.server = server;
            group = Group(account, service, Token(server).ToCode());
        }

        /// <summary>
        /// Creates the folder through the group and returns its path; for example, Folder("updown")
        /// on account Box gives /Box/updown.
        /// </summary>
        protected string Folder(string name)
        {
            group.CreateFolder(new Recorder(), "/" + account + "/" + name);
            return "/" + account + "/" + name;
        }

        [Fact]
        public void FilesGoUpAndComeBack()
        {
            string dir = Folder("updown");
            Recorder upload = new Recorder();
            group.UploadFile(upload, text, dir + "/a.txt");
            Assert.Equal(100, upload.Progresses.Last());

            RemoteObject listed = Assert.Single(group.GetFolderContents(new Recorder(), dir));
            Assert.Equal("a.txt", listed.Name);
            Assert.Equal(5UL, listed.Size);
            Assert.True(listed.IsFile);

            string back = Path.GetTempFileName();
            group.DownloadFile(new Recorder(), dir + "/a.txt", back);
            Assert.Equal("hello", File.ReadAllText(back));
        }

        [Fact]
        public void FilesAreRenamedMovedCopiedAndDeleted()
        {
            string dir = Folder("moves");
            group.CreateFolder(new Recorder(), dir + "/sub");
            group.UploadFile(new Recorder(), text, dir + "/a.txt");

            // A rename in place, a move into sub, then a copy back leave b.txt both in the folder
            // and in sub. Deleting sub below then removes the second copy.
            group.MoveObject(new Recorder(), dir + "/a.txt", dir + "/b.txt");
            group.MoveObject(new Recorder(), dir + "/b.txt", dir + "/sub/b.txt");
            group.CopyObject(new Recorder(), dir + "/sub/b.txt", dir + "/b.txt");
            Assert.Equal(new[] { "b.txt", "sub" }, Names(group.GetFolderContents(new Recorder(), dir)));
            Assert.Equal(new[] { "b.txt" }, Names(group.GetFolderContents(new Recorder(), dir + "/sub")));

            group.DeleteObject(new Recorder(), dir + "/sub");
            Assert.Equal(new[] { "b.txt" }, Names(group.GetFolderContents(new Recorder(), dir)));
            // What the server holds, seen without this group's cache.
            CloudGroupAPI fresh = Group(account, service, Token(server).ToCode());
            Assert.Equal(new[] { "b.txt" }, Names(fresh.GetFolderContents(new Recorder(), dir)));
        }

        /// <summary>
        /// Encodes a blank bitmap of the given size as PNG bytes; PluginTests uploads the same
        /// image.
        /// </summary>
        public static byte[] Png(int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        [Fact]
        public void ImagesHaveThumbnails()
        {
            string dir = Folder("thumbnails");
            group.UploadFile(new Recorder(), text, dir + "/a.txt");
            group.UploadFile(new Recorder(), TempFile(Png(800, 600)), dir + "/photo.png");

            string thumbnail = Path.GetTempFileName();
            Assert.False(group.DownloadThumbnail(new Recorder(), dir + "/a.txt", thumbnail));
            Assert.True(group.DownloadThumbnail(new Recorder(), dir + "/photo.png", thumbnail));
            // The 800 x 600 image comes back as 176 x 132, keeping the 4:3 ratio (800 / 600 = 176
            // / 132).
            using (Image image = Image.FromFile(thumbnail))
                Assert.Equal(new Size(176, 132), image.Size);
        }

        /// <summary>
        /// A saved login whose access token has expired and whose refresh token is still good.
        /// </summary>
        protected string ExpiredLogin()
        {
            // Swaps in a dead access token with an expiry a minute in the past, keeping the
            // refresh token from the server's current token.
            return new OAuth2Token("no-longer-valid", Token(server).RefreshToken, "bearer", DateTime.Now.AddMinutes(-1)).ToCode();
        }

        [Fact]
        public void ExpiredTokenIsRefreshedBeforeTheCall()
        {
            // Restoring reads the account's root; with the old access token it would be refused
            // and the account left out.
            CloudGroupAPI restored = Group(account, service, ExpiredLogin());
            Assert.Equal(new[] { account }, Names(restored.GetFolderContents(new Recorder(), "/")));
        }
    }
}
