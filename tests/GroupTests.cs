/*
 * Tests of the group itself, where each account is a folder at the root. They rename, copy and
 * remove accounts and check what AuthString saves. They also add a new account by creating a root
 * folder, which runs the sign-in dialogs; a handler passed to Answer fills those in.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;
using ZenraRex.CloudAPINet;
using ZenraRex.CloudAPINet.Services;
using ZenraRex.CloudAPINet.Services.CloudGroup;
using ZenraRex.CloudAPINet.Services.CloudGroup.Data;
using ZenraRex.CloudAPINet.Services.CloudGroup.Forms;
using static Tests.StandIn;

namespace Tests
{
    public class GroupTests
    {
        [Fact]
        public void AccountsAreRenamedCopiedAndRemoved()
        {
            string login = Token("live").ToCode();
            CloudGroupAPI group = Group("Old", CloudService.SkyDrive, login);
            int updates = 0;
            group.AuthenticationUpdated += (sender, e) => updates++;

            // Moving a root entry renames the account, keeps its saved login and fires
            // AuthenticationUpdated once.
            group.MoveObject(new Recorder(), "/Old", "/New");
            Assert.Equal(1, updates);
            ServiceAuthentication saved = Assert.Single(JsonConvert.DeserializeObject<List<ServiceAuthentication>>(group.AuthString));
            Assert.Equal("New", saved.Name);
            Assert.Equal(login, saved.Authentication);
            Assert.NotNull(group.GetFolderContents(new Recorder(), "/New"));

            // Copying a root entry adds a second account with the same login.
            group.CopyObject(new Recorder(), "/New", "/Copy");
            // A rename onto a name in use fails and keeps the account.
            Assert.Throws<ArgumentException>(() => group.MoveObject(new Recorder(), "/New", "/Copy"));
            Assert.Equal(new[] { "Copy", "New" }, Names(group.GetFolderContents(new Recorder(), "/")));
            group.DeleteObject(new Recorder(), "/New");
            // There is one update each for the rename, the copy and the deletion; the refused
            // rename raised none.
            Assert.Equal(3, updates);

            CloudGroupAPI restored = new CloudGroupAPI(Configuration);
            restored.AuthString = group.AuthString;
            // Restoring from the saved AuthString brings back only the remaining account, Copy.
            Assert.Equal(new[] { "Copy" }, Names(restored.GetFolderContents(new Recorder(), "/")));
        }

        [Fact]
        public void NewAccountSignsInThroughTheDialogs()
        {
            ServicesConfiguration onlySkyDrive = new ServicesConfiguration
            {
                SkyDriveEnabled = true,
                SkyDriveClientID = "tests",
                SkyDriveClientSecret = "secret",
                SkyDriveRedirectUrl = Redirect,
            };
            CloudGroupAPI group = new CloudGroupAPI(onlySkyDrive);

            // The handler confirms the new-service form and sends the sign-in form to the redirect
            // address with a code. Creating /Mine therefore adds a SkyDrive account of that name.
            using (Answer(form =>
            {
                if (form is NewServiceForm)
                    form.DialogResult = DialogResult.OK;
                else
                    Navigate(form, Redirect + "?code=" + Code("live"));
            }))
                Assert.Equal("Mine", group.CreateFolder(new Recorder(), "/Mine").Name);
            Assert.Equal(new[] { "Mine" }, Names(group.GetFolderContents(new Recorder(), "/")));

            AuthenticationException refused;
            // An error answer at the redirect makes the creation throw, with the error and its
            // URL-decoded description joined by " - ".
            using (Answer(form =>
            {
                if (form is NewServiceForm)
                    form.DialogResult = DialogResult.OK;
                else
                    Navigate(form, Redirect + "?error=access_denied&error_description=The%20user%20said%20no");
            }))
                refused = Assert.Throws<AuthenticationException>(() => group.CreateFolder(new Recorder(), "/Other"));
            Assert.Equal("access_denied - The user said no", refused.Message);
        }
    }
}
