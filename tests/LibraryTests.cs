/*
 * Unit tests of library parts that need no server. They cover path normalisation, the remote file
 * cache and its expiry, OAuth2 token saving and parsing, progress shared by partial transactions,
 * and a group restored from unreadable or unusable saved logins.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using Xunit;
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Interop;
using ZenraRex.CloudAPINet.Services;
using ZenraRex.CloudAPINet.Services.CloudGroup;
using ZenraRex.CloudAPINet.Services.CloudGroup.Data;

namespace Tests
{
    public class LibraryTests
    {
        [Fact]
        public void PathsAreNormalised()
        {
            // Backslashes become slashes, "." is dropped, "b\.." cancels b and the empty segment
            // between c and d goes, leaving /a/c/d.
            RemotePath path = new RemotePath("\\a/./b\\../c//d");
            Assert.Equal("/a/c/d", path.NormalizedPath);
            Assert.Equal("d", path.Name);
            Assert.Equal("/a/c", path.Parent.NormalizedPath);
            // Slice(1) drops the first segment, a.
            Assert.Equal("/c/d", path.Slice(1).NormalizedPath);

            // The first ".." cancels a, and the second stops at the root instead of going above
            // it.
            RemotePath root = new RemotePath("/a/../..");
            Assert.True(root.IsRoot);
            Assert.Equal("/", root.NormalizedPath);
            Assert.Null(root.Name);
            Assert.Null(root.Parent);
        }

        [Fact]
        public void CacheKeepsParentListingsInStep()
        {
            RemoteFileCache cache = new RemoteFileCache();
            RemoteObject old = new RootObject("old");
            // Registering with a listing also makes each listed entry reachable by its own path,
            // as /dir/old is here.
            cache.RegisterObject(new RemotePath("/dir"), new RootObject("dir"), new RemoteObject[] { old });
            Assert.Same(old, cache.GetFile(new RemotePath("/dir/old")));

            // Adding re-registers the listing's entries, which keep their own listings.
            RemoteObject added = new RootObject("new");
            RemoteObject[] inside = { new RootObject("inside") };
            cache.RegisterObject(new RemotePath("/dir/new"), added, inside);
            Assert.Equal(new[] { old, added }, cache.GetFilesContained(new RemotePath("/dir")));
            Assert.Equal(inside, cache.GetFilesContained(new RemotePath("/dir/new")));

            // A fresh object for a listed name takes the place of the old one.
            RemoteObject fresh = new RootObject("new");
            // The replacement keeps its place in the parent listing, after old.
            cache.RegisterObject(new RemotePath("/dir/new"), fresh);
            Assert.Equal(new[] { old, fresh }, cache.GetFilesContained(new RemotePath("/dir")));

            cache.UnregisterObject(new RemotePath("/dir/old"));
            Thread.Sleep(20);
            Assert.False(cache.ContainsPath("/dir/old"));
            Assert.Equal(new[] { fresh }, cache.GetFilesContained(new RemotePath("/dir")));
        }

        [Fact]
        public void CacheEntriesExpire()
        {
            // With 0 passed, an entry expires at once, so after the pause it is no longer found.
            RemoteFileCache cache = new RemoteFileCache(0);
            cache.RegisterObject(new RemotePath("/dir"), new RootObject("dir"));
            Thread.Sleep(20);
            Assert.Null(cache.GetFile(new RemotePath("/dir")));
        }

        [Fact]
        public void TokenSurvivesItsSavedForm()
        {
            DateTime expiration = new DateTime(2030, 1, 2, 3, 4, 5);
            OAuth2Token token = OAuth2Token.FromCode(new OAuth2Token("access", "refresh", "bearer", expiration).ToCode());
            Assert.Equal("access", token.AccessToken);
            Assert.Equal("refresh", token.RefreshToken);
            Assert.Equal("bearer", token.TokenType);
            Assert.Equal(expiration, token.ExpirationTime);

            // Three fields are too few to read as a token, so the result is null; a full code has
            // four, as in the group test below.
            Assert.Null(OAuth2Token.FromCode("bearer|&|0|&|access"));

            // expires_in counts seconds, so 3600 leaves an hour and the token is not expired.
            OAuth2Token json = JsonConvert.DeserializeObject<OAuth2Token>("{\"access_token\":\"a\",\"refresh_token\":\"r\",\"token_type\":\"bearer\",\"expires_in\":3600}");
            Assert.Equal("a", json.AccessToken);
            Assert.False(json.Expired);
        }

        [Fact]
        public void PartsShareTheProgressAndAbortReachesThem()
        {
            Recorder parent = new Recorder();
            // Part 1 of 2 covers 50 to 100 of the parent, so 50 percent of the part is reported as
            // 50 + 50 / 2 = 75.
            TransactionInfo part = PartialTransactionInfo.Create(parent, 1, 2);
            part.Progress(50);
            Assert.Equal(new[] { 75 }, parent.Progresses);

            // Aborting the parent shows through the part.
            parent.Abort();
            Assert.True(part.Aborted);
        }

        [Fact]
        public void GroupRestoreSkipsWhatItCannotRead()
        {
            ServicesConfiguration configuration = new ServicesConfiguration { CloudGroupEnabled = true };
            CloudGroupAPI group = new CloudGroupAPI(configuration);
            int updates = 0;
            group.AuthenticationUpdated += (sender, e) => updates++;

            group.AuthString = "this is not JSON";
            // Unreadable JSON leaves an empty group that still counts as signed in and saves as an
            // empty list.
            Assert.True(group.Authenticated);
            Assert.Equal("[]", group.AuthString);

            // SkyDrive is not enabled in this configuration, so its entry is dropped.
            group.AuthString = "[{\"Name\":\"Drive\",\"Service\":1,\"Authentication\":\"bearer|&|0|&|a|&|r\"}]";
            Assert.Equal("[]", group.AuthString);
            Assert.Empty(group.GetFolderContents(new Recorder(), "/"));
            // Each AuthString assignment raised one update, even when nothing was kept.
            Assert.Equal(2, updates);
        }
    }
}
