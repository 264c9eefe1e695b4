/*
 * Holds the settings and all file processing for the service as static state and methods. The
 * static constructor reads setting.xml beside the assembly for the watch folder, log folder and
 * extension list, and processCSV rereads it for each file to choose between uploading the raw file
 * and parsing it row by row. The parser checks each CSV row, posts valid rows as JSON through
 * PostRESTData, reports bad rows to an error endpoint, and then moves the file to the archive
 * folder. All fields are static and shared by every call, including calls running at once from
 * different watcher threads; WriteLog is the only method that takes a lock.
 */
namespace FileInspector
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using Microsoft.VisualBasic.FileIO;
    using System.Net;
    using System.Xml;

    internal static class Global
    {
        private static string output;
        private static string foldertowatch;
        private static string foldertoarchive;
        private static List<string> filter;
        /// <summary>
        /// Replaced by a fresh load of setting.xml in processCSV, processUsersCSV and
        /// UploadFileToRemoteLocation, so DirectoryToWatch reads whichever document was loaded
        /// last.
        /// </summary>
        private static XmlDocument doc;
        private static string errStr;
        private static string errOrgURI;
        private static string errJson;
        private static string isRT;
        private static string orgid;
        /// <summary>
        /// Stays null until processUsersCSV runs, so HideSyncKey masks nothing before then;
        /// UploadFileToRemoteLocation reads its own local copy and leaves this field unchanged.
        /// </summary>
        private static string synckey;
        private static string isdebug;
        private static string usedelta;
        /// <summary>
        /// Set only in processCSV, so UploadFileToRemoteLocation and processUsersCSV depend on
        /// processCSV having run first.
        /// </summary>
        private static string serviceurl;
        /// <summary>
        /// Serializes WriteLog calls; no other method takes this lock.
        /// </summary>
        private static readonly object logLock = new object();

        static Global()
        {

            doc = new XmlDocument();
            // Runs once, on the first use of Global, which is the WriteLog call at the top of
            // OnStart. If the file or a node is missing, the exception surfaces as
            // TypeInitializationException, and every later use of Global fails too.
            doc.Load(Path.Combine(Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName, "setting.xml"));
            // SelectSingleNode takes only the first FolderToWatch value, while DirectoryToWatch
            // returns all of them.
            foldertowatch = doc.SelectSingleNode("/root/FolderToWatch/value").InnerText;
            output = doc.SelectSingleNode("/root/LogFilePath/value").InnerText;
            filter = new List<string>();
            foreach (XmlNode nd in doc.SelectNodes("/root/FileExtension/value"))
            {
                // Each FileExtension value becomes one entry of filter, which
                // HasConfiguredExtension compares against.
                filter.Add(nd.InnerText);
            }
        }

        /// <summary>
        /// Log Details
        /// </summary>
        /// <param name="Message"></param>
        public static void WriteLog(string Message)
        {
            // The file name's date comes from UTC plus 330 minutes, while each line is stamped
            // with local DateTime.Now, so the two can fall on different days.
            DateTime dt = DateTime.UtcNow.AddMinutes(330);             
            if (!Directory.Exists(output))
            {
                Directory.CreateDirectory(output);
            }
            // The name is the date in dd_MMM_yy form followed by "_.txt", which gives one file per
            // day; because it is appended to output without a separator, LogFilePath must end with
            // one.
            string fn = dt.ToString("dd_MMM_yy") + "_" + ".txt";
            // The file is opened in append mode and closed on every call. An exception from Write
            // leaves the writer unclosed until it is collected.
            // Watcher events can arrive on several threads at once, and a second writer opening
            // the file meanwhile would fail with a sharing violation.
            lock (logLock)
            {
                StreamWriter sw = new StreamWriter(output + fn, true);
                sw.WriteLine(DateTime.Now + ": " + Message);
                sw.Close();
            }
        }

        private static string HideSyncKey(string text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(synckey))
            {
                return text;
            }
            return text.Replace(synckey, "****");
        }

        private static string JsonString(string value)
        {
            // Escapes a value so it can sit between JSON quotes; null is returned as null, which
            // string concatenation then treats as empty.
            if (value == null)
            {
                return value;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks whether the file has one of the configured extensions.
        /// </summary>
        /// <param name="filePath"></param>
        public static bool HasConfiguredExtension(string filePath)
        {
            // GetExtension keeps the leading dot, so the configured values must include it, such
            // as ".csv". The match ignores case, so ".CSV" matches ".csv".
            string fileExtension = Path.GetExtension(filePath);
            return filter.Exists(f => string.Equals(f, fileExtension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lists the folders to watch.
        /// </summary>
        /// <returns>Folder List</returns>
        public static List<string> DirectoryToWatch()
        {
            // Only foldertowatch, the first configured folder, is created if missing; the others
            // are returned even when absent, and OnStart skips them.
            if (!Directory.Exists(foldertowatch))
            {
                Directory.CreateDirectory(foldertowatch);
            }
            List<string> nd = new List<string>();
            foreach (XmlNode nd1 in doc.SelectNodes("/root/FolderToWatch/value"))
            {
                nd.Add(nd1.InnerText);
            }
            return nd;
        }
        /// <summary>
        /// Entry point for a file with a configured extension: it reloads settings, stores
        /// ServiceURL in serviceurl, then either uploads the file or parses it.
        /// </summary>
        public static void processCSV(string FPath)
        {
            // Rereading on every file lets edits to ProcessRealtime or ServiceURL take effect
            // without restarting the service.
            doc = new XmlDocument();
            doc.Load(Path.Combine(Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName, "setting.xml"));
            isRT = doc.SelectSingleNode("/root/ProcessRealtime/value").InnerText;
            serviceurl = doc.SelectSingleNode("/root/ServiceURL/value").InnerText;
            // Only the exact text "1" selects upload; any other value goes to row-by-row parsing.
            if (isRT == "1")
            {
                UploadFileToRemoteLocation(FPath);
            }
            else
            {
                processUsersCSV(FPath);
            }
        }
        public static void processUsersCSV(string FPath)
        {
                doc = new XmlDocument();
                doc.Load(Path.Combine(Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName, "setting.xml"));
                // These overwrite the static fields on every call. A missing node makes
                // SelectSingleNode return null and InnerText throw, and the exception reaches the
                // watcher handler's catch.
                orgid = doc.SelectSingleNode("/root/OrgID/value").InnerText;
                synckey = doc.SelectSingleNode("/root/SyncKey/value").InnerText;
                isdebug = doc.SelectSingleNode("/root/Debug/value").InnerText;
                usedelta = doc.SelectSingleNode("/root/UseDelta/value").InnerText;
                foldertoarchive = doc.SelectSingleNode("/root/ArchiveFilePath/value").InnerText;
                //Error uri
                errOrgURI = serviceurl + synckey.ToString() + "/org/" + orgid.ToString() + "/sync/error";

                errStr = "";



                // UseDelta picks the row format: "1" expects seven columns ending in Delta, "0"
                // expects six. Any other value leaves the file unprocessed and in place.
                if (usedelta == "1")
                {
                    using (TextFieldParser bulkImport = new TextFieldParser(FPath))
                    {

                        // Lines starting with # are skipped as comments; fields are
                        // comma-separated and may be quoted, so a comma inside quotes stays part
                        // of its field.
                        bulkImport.CommentTokens = new string[] { "#" };
                        bulkImport.SetDelimiters(new string[] { "," });
                        bulkImport.HasFieldsEnclosedInQuotes = true;
                        //Process row

                        WriteLog("Processing: " + FPath.ToString());
                        WriteLog("File Name: " + System.IO.Path.GetFileName(FPath));
                        // ReadLine throws away the first line as a header without parsing it. i
                        // then counts data rows from 0, so the first row after the header is
                        // reported as line number 0.
                        bulkImport.ReadLine();
                        string FArchPath;
                        int i = 0;
                        int h = 0;

                        while (!bulkImport.EndOfData)
                        {
                            // h is the reject flag for each row: any missing required field sets
                            // it to 1, and only rows that end with 0 are posted.
                            h = 0;

                            //Process each field, assign values from csv
                            string[] fields = bulkImport.ReadFields();
                            // A short row gets empty fields, which are reported like any other.
                            Array.Resize(ref fields, Math.Max(fields.Length, 7));
                            string uid = fields[0];
                            string fname = fields[1];
                            string lname = fields[2];
                            string email = fields[3];
                            string phone = fields[4];
                            string appr = fields[5];
                            // Columns past the seventh are read but ignored.
                            string deltavalue = fields[6];

                            WriteLog($"Row# {i.ToString()}: {uid},{fname},{lname},{email},{phone},{appr},{deltavalue}");

                            // Each missing required field is reported separately, so a row missing
                            // both names posts two errors. The message holds only fixed words, a
                            // number and a timestamp, so it goes into the JSON without JsonString.
                            if(string.IsNullOrEmpty(fname))
                            {
                                errStr = "Parsing Error: The First Name cannot be empty at line number " + i + ". Attempt Timestamp " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + ".";

                                //send error to the platform
                                errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                // The logged line is the error text followed by whatever
                                // PostRESTData returned: the response body or an exception
                                // message.
                                WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                h = 1;
                                errStr = "";
                            }
                            if (string.IsNullOrEmpty(lname))
                            {
                                errStr = "Parsing Error: The Last Name cannot be empty at line number " + i + ". Attempt Timestamp " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + ".";

                                //send error to the platform
                                errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                h = 1;
                                errStr = "";
                            }
                            // Email and phone are not required; blanks get fixed defaults and the
                            // row can still be posted.
                            if (string.IsNullOrEmpty(email))
                            {
                                WriteLog($"Parsing Error: The Email cannot be empty at line number {i}. The email has been updated to 'empty@noemail.example' - Attempt Timestamp {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")}.");
                                email = "empty@noemail.example";
                            }
                            if (string.IsNullOrEmpty(phone))
                            {
                                WriteLog($"Parsing Error: The Phone Number cannot be empty at line number {i}. The Phone Number has been updated to '10000000000' - Attempt Timestamp {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")}.");
                                phone = "10000000000";
                                }

                            if (string.IsNullOrEmpty(appr))
                            {
                                errStr = "Parsing Error: The App Role cannot be empty at line number " + i + ". Attempt Timestamp " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + ".";

                                //send error to the platform
                                errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                h = 1;
                                errStr = "";
                            }
                            if (string.IsNullOrEmpty(deltavalue))
                            {
                            errStr = "Parsing Error: The Delta cannot be empty at line number " + i + ". Attempt Timestamp " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + ".";

                            //send error to the platform
                            errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                            WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                            h = 1;
                            errStr = "";
                            }


                            if (h == 0)
                            {
                                string objSync = null;
                                // Every value goes through JsonString, and dashes are removed from
                                // the phone first, so 555-123-4567 is sent as 5551234567.
                                objSync = "{\"oSyncUser\": {\"UID\": \"" + JsonString(uid.ToString()) + "\", \"FirstName\": \"" + JsonString(fname.ToString()) + "\", \"LastName\":\"" + JsonString(lname.ToString()) + "\",\"Email\":\"" + JsonString(email.ToString()) + "\",\"Phone\": \"" + JsonString(phone.Replace("-", "").ToString()) + "\",\"AppRole\": \"" + JsonString(appr.ToString()) + "\",\"Delta\": \"" + JsonString(deltavalue.ToString()) + "\"}}";


                                WriteLog(objSync);
                                string pushurl;

                                // Debug "1" selects the /debug variant of the endpoint. The sync
                                // key sits in the URL path, which PostRESTData masks when logging.
                                if (isdebug.ToString() == "1")
                                {
                                    pushurl = serviceurl + synckey.ToString() + "/org/" + orgid.ToString() + "/sync/user/debug";
                                }
                                else
                                {
                                    pushurl = serviceurl + synckey.ToString() + "/org/" + orgid.ToString() + "/sync/user";
                                }
                                //send validated data to the processor
                                string result = PostRESTData(pushurl, objSync);
                                // PostRESTData strips double quotes, so a quoted MSG01 body
                                // matches here. Any other text, including an exception message,
                                // matches no case and gets no further handling.
                                switch (result)
                                {
                                    case "ERR001":
                                        errStr = "CSV Line Error [ERR001]. The organization does not exist. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                        // In this branch the error endpoint receives only the bare
                                        // code, such as ERR003, while the longer message goes to
                                        // the log.
                                        errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + result + "\"}}";
                                        WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                        break;
                                    case "ERR002":
                                        errStr = "CSV Line Error [ERR002]. The org key is not valid or not enabled. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                        errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + result + "\"}}";
                                        WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                        break;
                                    case "ERR003":
                                        errStr = "CSV Line Error [ERR003]. The Email Address is not valid. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                        errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + result + "\"}}";
                                        WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                        break;
                                    case "ERR004":
                                        errStr = "CSV Line Error [ERR004]. Invalid Approle. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                        errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + result + "\"}}";
                                        WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                        break;
                                    case "ERR005":
                                        errStr = "CSV Line Error [ERR005]. The User already exists so access to this organization was granted. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                        errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + result + "\"}}";
                                        WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                        break;
                                    case "ERR006":
                                        errStr = "CSV Line Error [ERR006]. The User is already a member of this organization. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                        errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + result + "\"}}";
                                        WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                        break;
                                    case "MSG01":
                                        WriteLog("User imported successfully at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + " ");
                                        break;

                            }
                        }

                            // i also advances for rejected rows, so the numbering follows the data
                            // rows read.
                            i++;
                        }


                        if (bulkImport.EndOfData)
                        {
                            // The parser is closed first so it no longer holds the file when Move
                            // runs.
                            bulkImport.Close();
                            try
                            {
                                // ArchiveFilePath must end with a separator.
                                FArchPath = ArchivePath(foldertoarchive, FPath);
                                // A failed move is only logged and leaves the file in the watched
                                // folder.
                                System.IO.File.Move(FPath, FArchPath);
                            }
                            catch (Exception ex)
                            {
                                WriteLog(ex.Message);
                            }
                        }

                    }
                    
                }
            else if (usedelta == "0")
            {

                    // Same parsing as the delta branch, but with six columns, a different payload
                    // and different endpoints.
                    using (TextFieldParser bulkImport = new TextFieldParser(FPath))
                    {

                        bulkImport.CommentTokens = new string[] { "#" };
                        bulkImport.SetDelimiters(new string[] { "," });
                        bulkImport.HasFieldsEnclosedInQuotes = true;
                        //Process row

                        WriteLog("Processing: " + FPath.ToString());
                        WriteLog("File Name: " + System.IO.Path.GetFileName(FPath));
                        bulkImport.ReadLine();
                        string FArchPath;
                        int i = 0;
                        int h = 0;

                        while (!bulkImport.EndOfData)
                    {
                        h = 0;

                        //Process each field, assign values from csv
                        string[] fields = bulkImport.ReadFields();
                        Array.Resize(ref fields, Math.Max(fields.Length, 6));
                        string uid = fields[0];
                        string fname = fields[1];
                        string lname = fields[2];
                        string email = fields[3];
                        string phone = fields[4];
                        string appr = fields[5];

                        WriteLog($"Row# {i.ToString()}: {uid},{fname},{lname},{email},{phone},{appr}");

                        // Unlike the delta branch, a blank UID is not an error here; it is
                        // replaced with NOT_IN_USE.
                        if (string.IsNullOrEmpty(uid))
                        {
                            WriteLog($"Parsing Error: The UID is empty and not in use at line number {i}. The UID has been updated to 'NOT_IN_USE' - Eval Timestamp {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")}.");
                            uid = "NOT_IN_USE";
                        }
                        if (string.IsNullOrEmpty(fname))
                        {
                                errStr = "Parsing Error: The First Name cannot be empty at line number " + i + ". Attempt Timestamp " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + ".";

                                //send error to the platform
                                errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                            h = 1;
                            errStr = "";
                        }
                        if (string.IsNullOrEmpty(lname))
                        {
                                errStr = "Parsing Error: The Last Name cannot be empty at line number " + i + ". Attempt Timestamp " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + ".";

                                //send error to the platform
                                errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                h = 1;
                                errStr = "";
                            }
                        if (string.IsNullOrEmpty(email))
                        {
                            WriteLog($"Parsing Error: The Email cannot be empty at line number {i}. The email has been updated to 'empty@noemail.example' - Attempt Timestamp {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")}.");
                            email = "empty@noemail.example";
                        }
                        if (string.IsNullOrEmpty(phone))
                        {
                            WriteLog($"Parsing Error: The Phone Number cannot be empty at line number {i}. The Phone Number has been updated to '10000000000' - Attempt Timestamp {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")}.");
                            phone = "10000000000";
                        }

                        if (string.IsNullOrEmpty(appr))
                        {
                                errStr = "Parsing Error: The App Role cannot be empty at line number " + i + ". Attempt Timestamp " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + ".";

                                //send error to the platform
                                errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                WriteLog(errStr + PostRESTData(errOrgURI, errJson));
                                h = 1;
                                errStr = "";
                            }


                        if (h == 0)
                        {
                            string objSync = null;
                            // The row is wrapped in oSyncUserNoDelta and has no Delta field.
                            objSync = "{\"oSyncUserNoDelta\": {\"UID\": \"" + JsonString(uid.ToString()) + "\", \"FirstName\": \"" + JsonString(fname.ToString()) + "\", \"LastName\":\"" + JsonString(lname.ToString()) + "\",\"Email\":\"" + JsonString(email.ToString()) + "\",\"Phone\": \"" + JsonString(phone.Replace("-", "").ToString()) + "\",\"AppRole\": \"" + JsonString(appr.ToString()) + "\"}}";


                            WriteLog(objSync);
                            string pushurl;

                            if (isdebug.ToString() == "1")
                            {
                                // Rows go to /sync/user/assume, and after the whole file is read a
                                // separate call starts the batch step.
                                pushurl = serviceurl + synckey.ToString() + "/org/" + orgid.ToString() + "/sync/user/assume/debug";
                            }
                            else
                            {
                                pushurl = serviceurl + synckey.ToString() + "/org/" + orgid.ToString() + "/sync/user/assume";
                            }
                            //send validated data to the processor
                            string result = PostRESTData(pushurl, objSync);
                            switch (result)
                            {
                                case "ERR001":
                                    errStr = "CSV Line Error [ERR001]. The organization does not exist. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                    // Here the error endpoint receives the full message instead of
                                    // the bare code, and the message is not written to the local
                                    // log; PostRESTData still logs the post itself.
                                    errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                    PostRESTData(errOrgURI, errJson);
                                    break;
                                case "ERR002":
                                    errStr = "CSV Line Error [ERR002]. The org key is not valid or not enabled. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                    errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                    PostRESTData(errOrgURI, errJson);
                                    break;
                                case "ERR003":
                                    errStr = "CSV Line Error [ERR003]. The Email Address is not valid. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                    errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                    PostRESTData(errOrgURI, errJson);
                                    break;
                                case "ERR004":
                                    errStr = "CSV Line Error [ERR004]. Invalid Approle. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                    errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                    PostRESTData(errOrgURI, errJson);
                                    break;
                                case "ERR005":
                                    errStr = "CSV Line Error [ERR005]. The User already exists so access to this organization was granted. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                    errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                    PostRESTData(errOrgURI, errJson);
                                    break;
                                case "ERR006":
                                    errStr = "CSV Line Error [ERR006]. The User is already a member of this organization. Attempted on Line Number " + i.ToString() + " at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss");
                                    errJson = "{\"oSyncUserOrgError\": {\"Error\": \"" + errStr.ToString() + "\"}}";
                                    PostRESTData(errOrgURI, errJson);
                                    break;
                                case "MSG01":
                                    WriteLog("User imported successfully at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + " ");
                                    break;

                            }
                        }

                        i++;
                    }





                        if (bulkImport.EndOfData)
                        {
                            WriteLog("CSV processing complete at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + " ");
                            bulkImport.Close();
                            try
                            {
                                // The batch call below runs only if the move to the archive
                                // succeeds, because both share this try.
                                FArchPath = ArchivePath(foldertoarchive, FPath);
                                System.IO.File.Move(FPath, FArchPath);
                                //process Sync Assume Batch
                                WriteLog("Sync processing beginning at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + " ");
                                // This URL has no org or key in its path; both travel in the JSON
                                // body instead, and the body is logged with the key masked.
                                string pushsyncurl = serviceurl + "org/sync/assume/process";
                                string objSyncAssume = null;
                                objSyncAssume = "{\"oSyncProcessing\": {\"OrgID\": \"" + orgid.ToString() + "\", \"SyncKey\": \"" + synckey.ToString() + "\"}}";


                                WriteLog(HideSyncKey(objSyncAssume));
                            //send validated data to the processor
                            string syncResult = PostRESTData(pushsyncurl, objSyncAssume);




                            WriteLog("Sync processing finsihed with result [" + syncResult + "] at " + DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss") + " ");

                        }
                            catch (Exception ex)
                            {
                                WriteLog(ex.Message);
                            }
                        }



                    }

                }
            }

        /// <summary>
        /// The file's path in the archive folder. If the archive already holds a file of that
        /// name, the time is added to the new one's name.
        /// </summary>
        private static string ArchivePath(string foldertoarchive, string FPath)
        {
            string FArchPath = foldertoarchive + System.IO.Path.GetFileName(FPath);
            if (System.IO.File.Exists(FArchPath))
                FArchPath = foldertoarchive + System.IO.Path.GetFileNameWithoutExtension(FPath) + DateTime.Now.ToString("_yyyyMMddHHmmss") + System.IO.Path.GetExtension(FPath);
            return FArchPath;
        }

        /// <summary>
        /// Sends the raw file bytes in the body without a content type. The file name goes into the
        /// query escaped. Any HTTP error status throws out of GetResponse, so the file is then
        /// not archived.
        /// </summary>
        public static void UploadFileToRemoteLocation(string FPath)
        {
            // Reloads setting.xml and reads local copies of OrgID, SyncKey and ArchiveFilePath,
            // leaving the static fields of those names unchanged; serviceurl must already be set
            // by processCSV.
            doc = new XmlDocument();
            doc.Load(Path.Combine(Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName, "setting.xml"));
            //Get the nodes
            string orgid = doc.SelectSingleNode("/root/OrgID/value").InnerText;
            string synckey = doc.SelectSingleNode("/root/SyncKey/value").InnerText;
            string foldertoarchive = doc.SelectSingleNode("/root/ArchiveFilePath/value").InnerText;
            var fileName = System.IO.Path.GetFileName(FPath);
            // Here the org comes before the key: serviceurl + "org/" + orgid + "/sync/" + synckey
            // + "/upload", the reverse of processUsersCSV's URLs. This URL is never logged.
            var httpRequest = (HttpWebRequest)WebRequest.Create(serviceurl + "org/" + orgid.ToString()+ "/sync/" + synckey.ToString() + "/upload?name="+Uri.EscapeDataString(fileName));
                httpRequest.Method = "POST";
            // The body is fully written and the stream closed before GetResponse, which completes
            // the request.
            using (Stream requestStream = httpRequest.GetRequestStream())
            using (var fileStream = File.OpenRead(FPath))
            {
                fileStream.CopyTo(requestStream);
            }

            using (var httpResponse = httpRequest.GetResponse() as HttpWebResponse)
            {
                // The response body is read as UTF-8 and logged whole.
                StreamReader sr = new StreamReader(httpResponse.GetResponseStream(), System.Text.Encoding.UTF8);

                WriteLog("CSV upload complete at " + DateTime.Now.ToString("dd MMMM yyyy hh: mm:ss") + " with response " + sr.ReadToEnd());
                httpResponse.Close();
                sr.Close();
            }
            // move to archive after we process it
            string FArchPath;
            FArchPath = ArchivePath(foldertoarchive, FPath);
            System.IO.File.Move(FPath, FArchPath);
            WriteLog("CSV moved to the archive folder at " + DateTime.Now.ToString("dd MMMM yyyy hh: mm:ss"));




        }

        /// <summary>
        /// Posts jsonText as UTF-8 JSON. It returns the response body with double quotes removed,
        /// or an exception message if getting the response fails. The URL and the body are both
        /// logged with the sync key masked.
        /// </summary>
        public static string PostRESTData(string uri, string jsonText)
        {
            // for POST create a new request
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            byte[] binaryContent = null;
            Stream stream = null;

            //add the service url
            request = (HttpWebRequest)WebRequest.Create(uri);
            WriteLog($"Posting data. Service URL: {HideSyncKey(uri.ToString())} at {DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")}");
            request.Method = "POST";
            // set content type to JSON
            request.ContentType = @"application/json";
            //build the message body
            WriteLog(string.Format("Request message body set to: {0} at {1}", HideSyncKey(jsonText), DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")));
            // ContentLength counts UTF-8 bytes, not characters, so a body containing é is one byte
            // longer than its character count.
            binaryContent = System.Text.Encoding.UTF8.GetBytes(jsonText.ToString());
            // set the content length
            request.ContentLength = binaryContent.Length;
            // A failure while connecting or writing the body is not caught here; the finally only
            // closes the stream, and the exception reaches the caller.
            try
            {
                //write the HTTP body
                stream = request.GetRequestStream();
                stream.Write(binaryContent, 0, binaryContent.Length);
                WriteLog(string.Format("Contacting Web Service at {0}", DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")));
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            
                try
                {
                    // get a response
                    response = (HttpWebResponse)request.GetResponse();
                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    WriteLog(string.Format("Response Received at {0}", DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")));
                    // Double quotes are removed from the whole body, so a JSON string "MSG01"
                    // becomes MSG01 for the callers' switch statements.
                    return sr.ReadToEnd().Replace("\"", "");

                }
                catch (Exception ex)
                {
                    WriteLog(string.Format("An exception occurred: {0} at {1}", ex.Message, DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")));
                    // An HTTP error status or a read failure is logged, and its message is
                    // returned in place of a body; callers handle it like any other response text.
                    return ex.Message;
                }
                finally
                {
                    // Runs after the return value has been computed, so the body is read before
                    // the response is closed.
                    if (response != null) { response.Close(); }
                }

        }

        /// <summary>
        /// Not called anywhere. Unlike PostRESTData, failures here throw.
        /// </summary>
        public static string GetRESTData(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            WriteLog(string.Format("Getting data. Service URL: {0} at {1}", HideSyncKey(uri.ToString()), DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")));
            // Gzip and deflate responses are decompressed before they are read.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            WriteLog(string.Format("Contacting Web Service at {0}", DateTime.Now.ToString("dd MMMM yyyy hh:mm:ss")));
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
