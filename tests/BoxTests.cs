using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Xunit;
using ZenraRex.CloudAPINet;
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Services;
using ZenraRex.CloudAPINet.Services.CloudGroup.Data;
using static Tests.StandIn;

namespace Tests
{
    public class BoxTests
    {
        readonly CloudGroupAPI group = Group("Box", CloudService.Box, Token("box").ToCode());
        readonly string text = TempFile(Encoding.UTF8.GetBytes("hello"));

        string Folder(string name)
        {
            group.CreateFolder(new Recorder(), "/Box/" + name);
            return "/Box/" + name;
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

            Assert.Throws<RemoteObjectExistsException>(() => group.UploadFile(new Recorder(), text, dir + "/a.txt"));
        }

        [Fact]
        public void FilesAreRenamedMovedCopiedAndDeleted()
        {
            string dir = Folder("moves");
            group.CreateFolder(new Recorder(), dir + "/sub");
            group.UploadFile(new Recorder(), text, dir + "/a.txt");

            group.MoveObject(new Recorder(), dir + "/a.txt", dir + "/b.txt");
            group.MoveObject(new Recorder(), dir + "/b.txt", dir + "/sub/c.txt");
            group.CopyObject(new Recorder(), dir + "/sub", dir + "/copy");
            Assert.Equal(new[] { "copy", "sub" }, Names(group.GetFolderContents(new Recorder(), dir)));
            Assert.Equal(new[] { "c.txt" }, Names(group.GetFolderContents(new Recorder(), dir + "/copy")));

            group.DeleteObject(new Recorder(), dir + "/sub");
            CloudGroupAPI fresh = Group("Box", CloudService.Box, Token("box").ToCode());
            Assert.Equal(new[] { "copy" }, Names(fresh.GetFolderContents(new Recorder(), dir)));
        }

        [Fact]
        public void ExpiredTokenIsRenewedAndTheNewLoginAnnounced()
        {
            OAuth2Token token = Token("box");
            string expired = new OAuth2Token("no-longer-valid", token.RefreshToken, "bearer", DateTime.Now.AddMinutes(-1)).ToCode();
            CloudGroupAPI restored = Group("Box", CloudService.Box, expired);
            Assert.Equal(new[] { "Box" }, Names(restored.GetFolderContents(new Recorder(), "/")));

            // Box takes each refresh token once, so only the renewed login can be restored later.
            string renewed = JsonConvert.DeserializeObject<List<ServiceAuthentication>>(restored.AuthString)[0].Authentication;
            Assert.NotEqual(token.RefreshToken, OAuth2Token.FromCode(renewed).RefreshToken);
            Assert.Empty(Group("Box", CloudService.Box, expired).GetFolderContents(new Recorder(), "/"));
            Assert.Single(Group("Box", CloudService.Box, renewed).GetFolderContents(new Recorder(), "/"));
        }
    }
}
