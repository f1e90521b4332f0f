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
using ZenraRex.CloudAPINet.Services.SkyDrive.Data;
using static Tests.StandIn;

namespace Tests
{
    public class SkyDriveTests
    {
        readonly CloudGroupAPI group = Group("Drive", CloudService.SkyDrive, Token("live").ToCode());
        readonly string text = TempFile(Encoding.UTF8.GetBytes("hello"));

        string Folder(string name)
        {
            group.CreateFolder(new Recorder(), "/Drive/" + name);
            return "/Drive/" + name;
        }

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
            Assert.False(group.DownloadThumbnail(new Recorder(), dir + "/a.txt", back));

            group.UploadFile(new Recorder(), TempFile(Png(800, 600)), dir + "/photo.png");
            Assert.True(group.DownloadThumbnail(new Recorder(), dir + "/photo.png", back));
            using (Image thumbnail = Image.FromFile(back))
                Assert.Equal(new Size(176, 132), thumbnail.Size);
        }

        [Fact]
        public void FilesAreRenamedMovedCopiedAndDeleted()
        {
            string dir = Folder("moves");
            group.CreateFolder(new Recorder(), dir + "/sub");
            group.UploadFile(new Recorder(), text, dir + "/a.txt");

            group.MoveObject(new Recorder(), dir + "/a.txt", dir + "/b.txt");
            group.MoveObject(new Recorder(), dir + "/b.txt", dir + "/sub/b.txt");
            group.CopyObject(new Recorder(), dir + "/sub/b.txt", dir + "/b.txt");
            Assert.Equal(new[] { "b.txt", "sub" }, Names(group.GetFolderContents(new Recorder(), dir)));
            Assert.Equal(new[] { "b.txt" }, Names(group.GetFolderContents(new Recorder(), dir + "/sub")));

            group.DeleteObject(new Recorder(), dir + "/sub");
            Assert.Equal(new[] { "b.txt" }, Names(group.GetFolderContents(new Recorder(), dir)));
            // What the server holds, seen without this group's cache.
            CloudGroupAPI fresh = Group("Drive", CloudService.SkyDrive, Token("live").ToCode());
            Assert.Equal(new[] { "b.txt" }, Names(fresh.GetFolderContents(new Recorder(), dir)));
        }

        [Fact]
        public void ExpiredTokenIsRefreshedBeforeTheCall()
        {
            OAuth2Token token = Token("live");
            string expired = new OAuth2Token("no-longer-valid", token.RefreshToken, "bearer", DateTime.Now.AddMinutes(-1)).ToCode();
            // Restoring reads the account's root; with the old access token it would be refused
            // and the account left out.
            CloudGroupAPI restored = Group("Drive", CloudService.SkyDrive, expired);
            Assert.Equal(new[] { "Drive" }, Names(restored.GetFolderContents(new Recorder(), "/")));
        }

        [Fact]
        public void SkyDriveRefusesWhatItCannotDo()
        {
            string dir = Folder("refusals");
            group.CreateFolder(new Recorder(), dir + "/sub");
            group.UploadFile(new Recorder(), text, dir + "/a.txt");

            Assert.Throws<SkyDriveInternalException>(() => group.UploadFile(new Recorder(), text, dir + "/a#b.txt"));
            Assert.Throws<InvalidOperationException>(() => group.CopyObject(new Recorder(), dir + "/a.txt", dir + "/c.txt"));
            Assert.Throws<InvalidOperationException>(() => group.MoveObject(new Recorder(), dir + "/a.txt", dir + "/sub/c.txt"));
            SkyDriveErrorException exists = Assert.Throws<SkyDriveErrorException>(() => group.UploadFile(new Recorder(), text, dir + "/a.txt"));
            Assert.Equal("resource_already_exists", exists.Error.Error.Code);
        }
    }
}
