/*
 * Runs as a Windows service that watches the folders named in the settings and reacts to file
 * events in them. OnStart asks Global for the folders, creates one FileSystemWatcher for each
 * folder that exists, and keeps them in watchers until OnStop disposes them. New or renamed files
 * with a configured extension go to Global.processCSV, which uploads or parses them; created or
 * renamed files with any other extension are deleted. Watcher events arrive on thread-pool
 * threads, so several handlers can run at once, and all of them log through Global.WriteLog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace FileInspector
{
    public class FileInspectorService : ServiceBase
    {
        private IContainer components;
        /// <summary>
        /// Keeps every watcher created in OnStart referenced, and is the list OnStop walks to
        /// dispose them.
        /// </summary>
        private List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        public FileInspectorService()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // The time uses hh, a 12-hour clock with no AM/PM marker, as do the timestamps
            // throughout this program.
            Global.WriteLog(string.Format("Service Start @ {0}", (DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss"))));
            try
            {
                // The watchers are kept until the service stops, which disposes them.
                foreach (string path in Global.DirectoryToWatch())
                {
                    // Folders that do not exist are skipped without a log entry.
                    if (Directory.Exists(path))
                    {
                        FileSystemWatcher fileSystemWatcher = new FileSystemWatcher();
                        fileSystemWatcher.Path = path;
                        fileSystemWatcher.Filter = "*.*";
                        fileSystemWatcher.IncludeSubdirectories = true;
                        // DirectoryName is included, so Created, Deleted and Renamed also fire for
                        // folders, and those events go through the same extension checks as files.
                        fileSystemWatcher.NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.LastWrite;
                        fileSystemWatcher.Created += new FileSystemEventHandler(this.fileSystemWatcher_Created);
                        fileSystemWatcher.Deleted += new FileSystemEventHandler(this.fileSystemWatcher_Deleted);
                        fileSystemWatcher.Renamed += new RenamedEventHandler(this.fileSystemWatcher_Renamed);
                        fileSystemWatcher.Changed += new FileSystemEventHandler(this.fileSystemWatcher_Changed);
                        // Events start only once this is set, so none can arrive before all four
                        // handlers are attached.
                        fileSystemWatcher.EnableRaisingEvents = true;
                        this.watchers.Add(fileSystemWatcher);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.WriteLog("Error: " + ex.Message);
                // Rethrowing makes the start fail; watchers added before the exception stay in the
                // list.
                throw;
            }
        }

        /// <summary>
        /// Not called anywhere.
        /// </summary>
        private void checkPerformance()
        {
            PerformanceCounter performanceCounter = new PerformanceCounter();
            performanceCounter.CategoryName = "Processor";
            performanceCounter.CounterName = "% Processor Time";
            performanceCounter.InstanceName = "_Total";
            PerformanceCounter performanceCounter1 = new PerformanceCounter("Memory", "Available MBytes");
            // A rate counter's first NextValue has no earlier sample to compare against, so this
            // single CPU reading is typically 0.
            string str1 = performanceCounter.NextValue() + "%";
            string str2 = performanceCounter1.NextValue() + "MB";
            Global.WriteLog("Cpu Uses " + str1 + "\nMemory Uses  " + str2);
        }

        /// <summary>
        /// Runs on a watcher thread for each new file. A file that is still being written is processed
        /// once its writer has released it.
        /// </summary>
        private void fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // Logged for every created path, including those that are then deleted instead of
            // converted.
            Global.WriteLog(string.Format("Converting New File {0} at {1}", e.FullPath, (DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss"))));
            if (Global.HasConfiguredExtension(e.FullPath))
            {
                try
                {
                    // Polls once a second until the file can be opened with FileShare.None, which
                    // succeeds only when no other handle is open, so a file still being copied is
                    // not read half-written. It keeps polling for as long as the file exists and
                    // stays locked.
                    while (true)
                    {
                        try
                        {
                            System.IO.File.Open(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.None).Close();
                            break;
                        }
                        catch (IOException) when (System.IO.File.Exists(e.FullPath))
                        {
                            // The when filter keeps the loop going only while the file exists; if
                            // it was deleted or moved meanwhile, the IOException goes to the outer
                            // catch, is logged, and nothing is processed.
                            Thread.Sleep(1000);
                        }
                    }
                    // Exceptions from parsing, posting or archiving inside processCSV land in the
                    // catch below, which logs only the message.
                    Global.processCSV(e.FullPath);
                }
                catch (Exception ex)
                {
                    Global.WriteLog(ex.Message);
                }
            }
            else
            {
                try
                {
                    // The one-second pause comes before deletion; if the file is still open
                    // elsewhere, Delete throws, the error is logged and the file stays.
                    Thread.Sleep(1000);
                    System.IO.File.Delete(e.FullPath);
                    Global.WriteLog( $"New File {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")} Deleted On {e.FullPath} ");
                }
                catch (Exception ex)
                {
                    Global.WriteLog( $"Error On File {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")} Deletion On {e.FullPath} :: {ex.Message} ");
                }
            }
        }

        private void fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            // Deletions are only logged, including the ones this service makes itself.
            Global.WriteLog("deleted: " + e.FullPath);
        }

        private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Changed can fire several times while one file is written; it only logs, and
            // processing is left to Created and Renamed.
            if (!Global.HasConfiguredExtension(e.FullPath))
                return;
            Global.WriteLog(string.Concat(e.ChangeType, ": ", e.FullPath));
        }

        private void fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                // A file renamed to a matching extension is processed. A file renamed to any other
                // extension is deleted.
                if (!Global.HasConfiguredExtension(e.FullPath))
                {
                    // Unlike Created, this handler does not wait for the file to be released, only
                    // pauses briefly before deleting.
                    Thread.Sleep(500);
                    System.IO.File.Delete(e.FullPath);
                    Global.WriteLog( $"Renaming File {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")} Deleted file Name {e.FullPath} ");
                }
                else
                {
                    Global.WriteLog( $"Renaming File {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")} New Name  On {e.FullPath} ");
                    // Processed at once, without Created's open-check loop, so a file still held
                    // by another process can fail here and is then only logged.
                    Global.processCSV(e.FullPath);
                }
            }
            catch (Exception ex)
            {
                Global.WriteLog( $"Error On File {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")} Renaming On {e.FullPath} :: {ex.Message} ");
            }
        }

        protected override void OnStop()
        {
            Global.WriteLog(string.Format("Service Stop At {0}", (DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss"))));
            // Disposing a watcher stops its events; Clear drops the references so the list is
            // empty again.
            foreach (FileSystemWatcher fileSystemWatcher in this.watchers)
                fileSystemWatcher.Dispose();
            this.watchers.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the container created in InitializeComponent before ServiceBase does its own
            // cleanup.
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "FileInspectorService";
        }
    }
}
