using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;
using ZenraRex.CloudAPINet;
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Services;
using ZenraRex.CloudAPINet.Services.CloudGroup.Data;
using static Tests.StandIn;

namespace Tests
{
    public class BoxTests : AccountTests
    {
        public BoxTests() : base("Box", CloudService.Box, "box") { }

        [Fact]
        public void NameInUseIsRefused()
        {
            string dir = Folder("conflict");
            group.UploadFile(new Recorder(), text, dir + "/a.txt");
            // Uploading again to the same path throws RemoteObjectExistsException instead of
            // replacing the file.
            Assert.Throws<RemoteObjectExistsException>(() => group.UploadFile(new Recorder(), text, dir + "/a.txt"));
        }

        [Fact]
        public void RenewedLoginIsAnnounced()
        {
            string expired = ExpiredLogin();
            CloudGroupAPI restored = new CloudGroupAPI(Configuration);
            int updates = 0;
            restored.AuthenticationUpdated += (sender, e) => updates++;
            // Setting AuthString restores the group from the JSON list and renews the expired
            // login along the way.
            restored.AuthString = JsonConvert.SerializeObject(new[] { new ServiceAuthentication { Name = "Box", Service = CloudService.Box, Authentication = expired } });
            // Once for the account's renewed login, once for the restore.
            Assert.Equal(2, updates);

            // Box takes each refresh token once, so only the renewed login can be restored later.
            string renewed = JsonConvert.DeserializeObject<List<ServiceAuthentication>>(restored.AuthString)[0].Authentication;
            Assert.NotEqual(OAuth2Token.FromCode(expired).RefreshToken, OAuth2Token.FromCode(renewed).RefreshToken);
            // The old refresh token no longer works, so its account is left out and the root lists
            // nothing.
            Assert.Empty(Group("Box", CloudService.Box, expired).GetFolderContents(new Recorder(), "/"));
            Assert.Single(Group("Box", CloudService.Box, renewed).GetFolderContents(new Recorder(), "/"));
        }
    }
}
