namespace FileInspector.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Writes the tests' setting.xml beside the service's assembly and starts the real service once
    /// for all tests, as Global reads the watched folder and the log folder only on first use.
    /// </summary>
    public class ServiceFixture
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fileinspector-tests-" + Guid.NewGuid().ToString("N"));
        public readonly FileInspectorService Service = new FileInspectorService();

        public ServiceFixture()
        {
            Directory.CreateDirectory(this.Archive);
            this.WriteSettings();
            this.Call("OnStart", new object[] { new string[0] });
        }

        public string Inbox => Path.Combine(this.Root, "inbox");

        public string Logs => Path.Combine(this.Root, "logs") + "/";

        public string Archive => Path.Combine(this.Root, "archive") + "/";

        /// <summary>Writes setting.xml with working defaults, changed by name/value pairs.</summary>
        public void WriteSettings(params string[] overrides)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "FolderToWatch", this.Inbox }, { "LogFilePath", this.Logs }, { "FileExtension", ".csv" },
                { "ProcessRealtime", "0" }, { "OrgID", "1001" }, { "SyncKey", "local-sync-key" }, { "Debug", "0" },
                { "UseDelta", "1" }, { "ServiceURL", "http://localhost:1/v1/" }, { "ArchiveFilePath", this.Archive },
            };
            for (int i = 0; i < overrides.Length; i += 2)
                settings[overrides[i]] = overrides[i + 1];
            string xml = "<root>" + string.Concat(settings.Select(s => $"<{s.Key}><value>{s.Value}</value></{s.Key}>")) + "</root>";
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(FileInspectorService).Assembly.Location), "setting.xml"), xml);
        }

        /// <summary>Calls a protected handler of the service, as the service host does.</summary>
        public void Call(string method, params object[] args)
        {
            typeof(FileInspectorService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.Service, args);
        }

        /// <summary>Moves a file written beside the inbox into it, so it arrives whole.</summary>
        public string Drop(string name, string text)
        {
            File.WriteAllText(Path.Combine(this.Root, name), text);
            File.Move(Path.Combine(this.Root, name), Path.Combine(this.Inbox, name));
            return Path.Combine(this.Inbox, name);
        }

        public string Log()
        {
            StringBuilder log = new StringBuilder();
            foreach (string file in Directory.GetFiles(this.Logs))
                using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    log.Append(reader.ReadToEnd());
            return log.ToString();
        }

        public static bool WaitFor(Func<bool> condition)
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > until)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
