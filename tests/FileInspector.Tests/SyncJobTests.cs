namespace FileInspector.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;
    using SyncPlatform;
    using Xunit;

    /// <summary>
    /// Each test hosts the platform stand-in on a free loopback port and points the service at it.
    /// </summary>
    [Collection("service")]
    public class SyncJobTests : IDisposable
    {
        private const string DeltaFile = "UID,FirstName,LastName,Email,Phone,AppRole,Delta\n"
            + "u1,Ann,Lee,ann@example.com,555-123-4567,User,A\n"
            + "u2,,Kim,kim@example.com,5551,User,A\n"
            + "u3,Bob,Ray,not-an-email,5552,Admin,A\n"
            + "u5,Short,Row\n"
            + "u4,Cy,Day,cy@example.com,5553,Admin,U\n";

        private readonly ServiceFixture fixture;
        private readonly Platform platform;
        private readonly string url;

        public SyncJobTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            this.url = $"http://localhost:{((IPEndPoint)free.LocalEndpoint).Port}/v1/";
            free.Stop();
            this.platform = new Platform(this.url);
            this.platform.Start();
        }

        /// <summary>
        /// Org 1001 is the OrgID in the fixture's default settings, so the service's calls land
        /// here.
        /// </summary>
        private Org Org => this.platform.Orgs["1001"];

        public void Dispose()
        {
            this.platform.Stop();
        }

        private void Sync(string name, string text, params string[] settings)
        {
            // WriteSettings applies pairs in order, so the extra settings override the defaults
            // and ServiceURL.
            this.fixture.WriteSettings(new[] { "ServiceURL", this.url }.Concat(settings).ToArray());
            string dropped = this.fixture.Drop(name, text);
            // Both checks are needed: the file must be gone from the inbox and present in the
            // archive.
            Assert.True(ServiceFixture.WaitFor(() => !File.Exists(dropped) && File.Exists(this.fixture.Archive + name)), name + " was not archived");
        }

        [Fact]
        public void DeltaRowsAddUsersAndReportBadRows()
        {
            this.Sync("delta-debug.csv", DeltaFile, "Debug", "1");
            Assert.Empty(this.Org.Members);

            this.Sync("delta.csv", DeltaFile);
            Assert.Equal(new[] { "ann@example.com", "cy@example.com" }, this.Org.Members.Keys.OrderBy(k => k));
            // The test expects the dashes in 555-123-4567 to be stripped before the user is sent.
            Assert.Equal("5551234567", this.Org.Members["ann@example.com"].Phone);
            Assert.Equal("U", this.Org.Members["cy@example.com"].Delta);
            Assert.Contains(this.Org.Errors, e => e.StartsWith("Parsing Error: The First Name cannot be empty at line number 1."));
            Assert.Contains("ERR003", this.Org.Errors);
            Assert.Contains(this.Org.Errors, e => e.StartsWith("Parsing Error: The Delta cannot be empty at line number 3."));
            Assert.Contains("Service URL: " + this.url, this.fixture.Log());
        }

        [Fact]
        public void FullListReplacesTheMembers()
        {
            const string header = "UID,FirstName,LastName,Email,Phone,AppRole\n";
            // Cy has an empty App Role (line number 2) and u9 is too short, so only Ann and Kim
            // are staged and then processed.
            this.SyncFullList("full-1.csv", header + "u1,Ann,Lee,ann@example.com,5550,User\nu2,Kim,Sun,kim@example.com,5551,Admin\nu3,Cy,Day,cy@example.com,5553,\nu9,Short\n");
            Assert.Equal(new[] { "ann@example.com", "kim@example.com" }, this.Org.Members.Keys.OrderBy(k => k));
            Assert.Contains(this.Org.Errors, e => e.StartsWith("Parsing Error: The App Role cannot be empty at line number 2."));

            // The archive already holds full-1.csv, so this one is archived under another name.
            this.SyncFullList("full-1.csv", header + "u2,Kim,Sun,kim@example.com,5551,Admin\n,Bob,Ray,bob@example.com,5552,User\n");
            // Processing this list gives Added 1 (Bob), Kept 1 (Kim) and Removed 1 (Ann), and the
            // staged list replaces the members.
            Assert.Equal(new[] { "bob@example.com", "kim@example.com" }, this.Org.Members.Keys.OrderBy(k => k));
            // The test expects an empty UID to be sent as NOT_IN_USE.
            Assert.Equal("NOT_IN_USE", this.Org.Members["bob@example.com"].UID);
            Assert.Empty(this.Org.Staged);
        }

        [Fact]
        public void FilesStillBeingWrittenOrRenamedToCsvAreProcessed()
        {
            this.fixture.WriteSettings("ServiceURL", this.url);
            string copying = Path.Combine(this.fixture.Inbox, "copying.csv");
            // The file is opened with FileShare.Read and kept open, so the service sees it while
            // the writer still holds it.
            using (StreamWriter writer = new StreamWriter(new FileStream(copying, FileMode.CreateNew, FileAccess.Write, FileShare.Read)))
            {
                writer.Write("UID,FirstName,LastName,Email,Phone,AppRole,Delta\n");
                writer.Flush();
                Assert.True(ServiceFixture.WaitFor(() => this.fixture.Log().Contains("Converting New File " + copying)));
                // This row is written only after the service logged the file, and the test still
                // expects Fay to be synced.
                writer.Write("u6,Fay,Po,fay@example.com,5556,User,A\n");
            }
            Assert.True(ServiceFixture.WaitFor(() => File.Exists(this.fixture.Archive + "copying.csv")));
            Assert.True(this.Org.Members.ContainsKey("fay@example.com"));

            // Mono's watcher reports a rename as a deletion and a new file, so the handler is called as
            // Windows' watcher calls it.
            File.WriteAllText(Path.Combine(this.fixture.Root, "renamed.csv"), DeltaFile);
            // The sender and full path are this test and the fixture root, not the inbox.
            this.fixture.Call("fileSystemWatcher_Renamed", this, new RenamedEventArgs(WatcherChangeTypes.Renamed, this.fixture.Root, "renamed.csv", "renamed.tmp"));
            // The check runs without waiting, so the handler must have archived the file before it
            // returned.
            Assert.True(File.Exists(this.fixture.Archive + "renamed.csv"));
        }

        private void SyncFullList(string name, string text)
        {
            // The file is archived before the platform is asked to process the staged users.
            int done = Regex.Matches(this.fixture.Log(), "Sync processing finsihed").Count;
            this.Sync(name, text, "UseDelta", "0");
            Assert.True(ServiceFixture.WaitFor(() => Regex.Matches(this.fixture.Log(), "Sync processing finsihed").Count > done));
        }

        [Fact]
        public void RealtimeUploadsTheWholeFile()
        {
            this.Sync("upload.csv", DeltaFile, "ProcessRealtime", "1");
            Assert.Equal(File.ReadAllBytes(this.fixture.Archive + "upload.csv"), this.Org.Files["upload.csv"]);

            this.fixture.WriteSettings("ServiceURL", this.url, "ProcessRealtime", "1", "SyncKey", "wrong-key");
            string refused = this.fixture.Drop("refused.csv", DeltaFile);
            Assert.True(ServiceFixture.WaitFor(() => this.fixture.Log().Contains("(403)")));
            Assert.True(File.Exists(refused));
            Assert.False(this.Org.Files.ContainsKey("refused.csv"));
        }
    }
}
