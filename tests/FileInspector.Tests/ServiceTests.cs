/*
 * Checks the service's handling of the inbox through the shared fixture instance: starting creates
 * the watched folder and writes start and stop lines to the log, and a file whose extension is not
 * the configured .csv is deleted, whether it arrives with that extension or is renamed to it after
 * arrival.
 */
namespace FileInspector.Tests
{
    using System.IO;
    using System.Text.RegularExpressions;
    using Xunit;

    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StartCreatesTheInboxAndStartAndStopAreLogged()
        {
            Assert.True(Directory.Exists(this.fixture.Inbox));
            Assert.Contains("Service Start @", this.fixture.Log());
            this.fixture.Call("OnStop");
            Assert.Contains("Service Stop At", this.fixture.Log());
            // Starts the service again, because every test in the collection shares this one
            // instance and later tests need it running.
            this.fixture.Call("OnStart", new object[] { new string[0] });
        }

        [Fact]
        public void NewOrRenamedFilesOfOtherExtensionsAreDeleted()
        {
            // UseDelta 2 takes neither branch, so the .csv stays until it is renamed.
            this.fixture.WriteSettings("UseDelta", "2");
            string text = this.fixture.Drop("notes.txt", "not a list of users");
            Assert.True(ServiceFixture.WaitFor(() => this.fixture.Log().Contains("Deleted On " + text)));
            Assert.False(File.Exists(text));

            string csv = this.fixture.Drop("renamed.csv", "UID\n");
            // Waiting for this line makes sure the rename happens only after the service has taken
            // up the .csv.
            Assert.True(ServiceFixture.WaitFor(() => this.fixture.Log().Contains("Converting New File " + csv)));
            string renamed = Path.ChangeExtension(csv, ".txt");
            File.Move(csv, renamed);
            // Mono's watcher reports a rename as a deletion and a new file, which is deleted too.
            Assert.True(ServiceFixture.WaitFor(() => Regex.IsMatch(this.fixture.Log(), "Deleted (file Name|On) " + Regex.Escape(renamed))));
            Assert.False(File.Exists(renamed));
        }
    }
}
