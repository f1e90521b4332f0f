/*
 * Checks a SkyDrive account group against its live service. The first test shows that transaction
 * flags let folder creation build missing parents and let a listing skip cached contents. The
 * second shows which requests the group turns away, and with which exception. The base constructor
 * receives the service and two strings. Each test works inside its own folder from Folder.
 */
using System;
using System.IO;
using Xunit;
using ZenraRex.CloudAPINet.Interop;
using ZenraRex.CloudAPINet.Services;
using ZenraRex.CloudAPINet.Services.SkyDrive.Data;
using static Tests.StandIn;

namespace Tests
{
    public class SkyDriveTests : AccountTests
    {
        public SkyDriveTests() : base("Drive", CloudService.SkyDrive, "live") { }

        [Fact]
        public void FlagsReachPastMissingFoldersAndTheCache()
        {
            string dir = Folder("flags");
            // Without Recursive, creating three levels under absent parents throws. With it, every
            // missing level is made, as the three listings below confirm.
            Assert.Throws<DirectoryNotFoundException>(() => group.CreateFolder(new Recorder(), dir + "/x/y/z"));
            group.CreateFolder(new Recorder(TransactionFlag.Recursive), dir + "/x/y/z");
            Assert.Equal(new[] { "z" }, Names(group.GetFolderContents(new Recorder(), dir + "/x/y")));
            Assert.Equal(new[] { "y" }, Names(group.GetFolderContents(new Recorder(), dir + "/x")));
            Assert.Equal(new[] { "x" }, Names(group.GetFolderContents(new Recorder(), dir)));

            // Another client adds a file: the cached listing misses it until Force.
            Group(account, service, Token(server).ToCode()).UploadFile(new Recorder(), text, dir + "/late.txt");
            // The upload went through a separate client, so this group's listing of dir still
            // omits late.txt until Force re-reads it.
            Assert.Equal(new[] { "x" }, Names(group.GetFolderContents(new Recorder(), dir)));
            Assert.Equal(new[] { "late.txt", "x" }, Names(group.GetFolderContents(new Recorder(TransactionFlag.Force), dir)));
        }

        [Fact]
        public void SkyDriveRefusesWhatItCannotDo()
        {
            string dir = Folder("refusals");
            group.CreateFolder(new Recorder(), dir + "/sub");
            group.UploadFile(new Recorder(), text, dir + "/a.txt");

            // A name containing '#' fails with SkyDriveInternalException.
            Assert.Throws<SkyDriveInternalException>(() => group.UploadFile(new Recorder(), text, dir + "/a#b.txt"));
            // Copy and move are refused even though a.txt exists.
            Assert.Throws<InvalidOperationException>(() => group.CopyObject(new Recorder(), dir + "/a.txt", dir + "/c.txt"));
            Assert.Throws<InvalidOperationException>(() => group.MoveObject(new Recorder(), dir + "/a.txt", dir + "/sub/c.txt"));
            // Uploading over an existing path fails with an error that carries the service's code.
            SkyDriveErrorException exists = Assert.Throws<SkyDriveErrorException>(() => group.UploadFile(new Recorder(), text, dir + "/a.txt"));
            Assert.Equal("resource_already_exists", exists.Error.Error.Code);
        }
    }
}
