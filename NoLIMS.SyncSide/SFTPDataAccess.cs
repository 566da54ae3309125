/*
 * Moves lab files between a local temp folder and an SFTP server through the Chilkat library.
 * Construction decodes the password and runs one send pass. In TSV mode it then starts a
 * background loop that repeats the pass on a timer, while in JSON mode files go out only in that
 * first pass. Orders given to SubmitNewOrder are saved as JSON files in the temp folder; a send
 * pass either uploads them one by one or batches them into tab-separated files. GetResults goes
 * the other way: it downloads matching inbox files into a per-client temp subfolder, removes them
 * from the server and lists the local files. ErrorMessage is shared state set by send failures and
 * checked before accepting orders.
 */
using CORE;
using CORE.RequestAndResponses;
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace NoLIMS.SyncSide
{
    /// <summary>
    /// Every operation opens its own SFTP session through GetFTPConnection and disposes it
    /// afterwards; no connection is kept between calls.
    /// </summary>
    internal class SFTPDataAccess
    {
        private AppSettings Settings { get; }

        private string Address => Settings.Address;

        /// <summary>
        /// Parsed on each use, so a non-numeric Port setting throws when a connection is attempted.
        /// </summary>
        private int Port => Convert.ToInt32(Settings.Port);

        private string OutboxFolder => Settings.Outbox;

        private string InboxFolder => Settings.Inbox;

        /// <summary>
        /// Fixed prefix shared by outgoing file names and by the filter applied to incoming result
        /// names.
        /// </summary>
        private string FileNameStartsWith => "InterPartner~CV19_LWP";

        private string UserName => Settings.User;

        /// <summary>
        /// Per-client subfolder used for downloaded results; outgoing JSON and TSV files sit in the
        /// parent temp folder, and the non-recursive searches keep the two flows apart.
        /// </summary>
        private string TempLocation => System.IO.Path.Combine(Common.AppPath, Settings.TempLocation, ClientCode);

        private string ClientCode => Settings.ClientCode;

        private string UserPass { get; }

        /// <summary>
        /// Last send or connection failure text; cleared after a successful upload or IsOnline
        /// check, and while non-empty SubmitNewOrder rejects orders.
        /// </summary>
        private string ErrorMessage { get; set; }


        public SFTPDataAccess(AppSettings connectionSettings)
        {

            Settings = connectionSettings;

            UserPass = CORE.Encryption.TK5Cryptography.DecodeString(Settings.Pass);

            // In JSON mode SendJsonFiles rethrows upload errors, so they escape this constructor;
            // TSV mode stores them in ErrorMessage instead.
            PollProcess();
        }

        /// <summary>
        /// Connects, logs in with the decoded password and initializes the SFTP subsystem, throwing
        /// with Chilkat's LastErrorText at whichever step fails; callers dispose the returned
        /// session.
        /// </summary>
        private Chilkat.SFtp GetFTPConnection()
        {
            var access = new Chilkat.Ssh();
            bool status = access.UnlockComponent("CHILKAT_UNLOCK_CODE");

            // CONNECTION HERE:
            Chilkat.SFtp sftp = new Chilkat.SFtp();

            // Set some timeouts, in milliseconds:
            sftp.ConnectTimeoutMs = 5000;
            // Allows 5 s to connect and 10 s of waiting on the server before an operation gives
            // up.
            sftp.IdleTimeoutMs = 10000;

            bool success = sftp.Connect(Address, Port);
            if (success != true)
                throw new Exception("Could not connect to the SFTP, please check Address and port! Error: \n " + sftp.LastErrorText);

            // Authenticate with the SSH server.  Chilkat SFTP supports
            // both password-based authenication as well as public-key
            // authentication.  This example uses password authenication.
            success = sftp.AuthenticatePw(UserName, UserPass);
            if (success != true)
                throw new Exception("invalid Login Credinitals for SFTP.  Error: \n" + sftp.LastErrorText);

            // After authenticating, the SFTP subsystem must be initialized:
            success = sftp.InitializeSftp();
            if (success != true)
                throw new Exception("Could not initialize SFTP subsystem. Error: \n" + sftp.LastErrorText);

            return sftp;
        }

        /// <summary>
        /// The server counts as online only when connect, login and SFTP initialization all
        /// complete; any exception from those steps becomes a failed response carrying the full
        /// exception text.
        /// </summary>
        public MessageResponse IsOnline()
        {
            //Check that we have everything to run this.
            //Since we don't really have any web-service
            //We will return True if we can connect to the SFTP.

            try
            {
                using (var sftp = GetFTPConnection())
                {
                    if (sftp != null)
                    {
                        ErrorMessage = string.Empty;
                        return MessageResponse.IsSuccessful();
                    }
                    else
                    {
                        ErrorMessage = $"Could not login into SFTP {Address}:{Port}";
                        return MessageResponse.HasFailed(ErrorMessage);
                    }
                }

            }
            catch (Exception ex)
            {
                return MessageResponse.HasFailed(ex.ToString());
            }
        }

        /// <summary>
        /// Downloads each inbox file whose name begins with the prefix and client code, then
        /// returns one row per file in the local client folder, with the full path as KeyField and
        /// 'sftp' as Source; files left from earlier calls are listed again.
        /// </summary>
        public DataTable GetResults()
        {
            var result = CreateResultsTable();

            using (var sftp = GetFTPConnection())
            {
                if (sftp == null)
                    throw new Exception("The Connection to the FTP Server is not working.  Please check user/Pass and if the system is Online");
                string handle = sftp.OpenDir(InboxFolder);
                if (sftp.LastMethodSuccess != true)
                    throw new Exception(sftp.LastErrorText);

                // Show the names of all the files..
                Chilkat.SFtpDir dirListing = sftp.ReadDir(handle);
                if (sftp.LastMethodSuccess != true)
                    throw new Exception(sftp.LastErrorText);

                // ReadDir est incluant les directories
                int numFilesAndDirs = dirListing.NumFilesAndDirs;
                // With no inbox entries at all, the method returns null and skips the local
                // listing below.
                if (numFilesAndDirs == 0)
                {
                    return null;
                }

                var tempFolder = TempLocation;
                if (!System.IO.Directory.Exists(tempFolder)) System.IO.Directory.CreateDirectory(tempFolder);
                bool success = false;
                for (int i = 0; i <= numFilesAndDirs - 1; i++)
                {
                    Chilkat.SFtpFile filenameObj = dirListing.GetFileObject(i);
                    var fileName = filenameObj.Filename;
                    // Only names starting with 'prefix~ClientCode~' belong to this client; other
                    // files stay on the server untouched.
                    var startIndex = FileNameStartsWith + "~" + Settings.ClientCode + "~";
                    if (fileName.StartsWith(startIndex))
                    {
                        // The prefix itself contains a '~', so for
                        // 'InterPartner~CV19_LWP~AB~s~p~c~d~x~TO1~Neg~R9.pdf' index 8 is 'TO1', 9
                        // is 'Neg' and 10 is 'R9.pdf'; names with fewer than 11 parts stay on the
                        // server.
                        var splitData = fileName.Split('~');
                        if (splitData.Length < 11)
                            continue;
                        var processIndicators = splitData[4];
                        var ordercontrolCode = splitData[5];
                        var dateOfFile = splitData[6];
                        var testOrderId = splitData[8];
                        var outcome = splitData[9];
                        var nameFileExtension = splitData[10];
                        // Splits on every dot, so 'R9.final.pdf' gives reportId 'R9' and extension
                        // 'final'; a name without a dot stays on the server.
                        var nameParts = nameFileExtension.Split('.');
                        if (nameParts.Length < 2)
                            continue;
                        var reportId = nameParts[0];
                        var fileExtension = nameParts[1];
                        //OutFile
                        var destinationFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempFolder, testOrderId + "." + reportId + "." + outcome + "." + fileExtension + ".Pending"));
                        // Parts taken from the remote name could contain folder segments; a
                        // destination resolving outside the temp folder is skipped and its remote
                        // file is kept.
                        if (!IsInsideFolder(destinationFile, tempFolder))
                            continue;
                        // SFTP paths use forward slashes, so backslashes from Path.Combine are
                        // replaced.
                        var fileFullName = System.IO.Path.Combine(InboxFolder, filenameObj.Filename).Replace("\\", "/");
                        // The remote file is removed only after its download succeeds; either
                        // failure throws, leaving the remaining inbox files on the server for the
                        // next call.
                        success = sftp.DownloadFileByName(fileFullName, destinationFile);
                        if (!success)
                            throw new Exception("Error - While Downloading from FTP ***" + sftp.LastErrorText + "***");
                        success = sftp.RemoveFile(fileFullName);
                        if (!success)
                            throw new Exception("Error - While removing file from FTP ***" + sftp.LastErrorText + "***");
                    }
                }
                // Close the file.
                success = sftp.CloseHandle(handle);
                if (!success)
                    throw new Exception("Error - trying to close the FTP Channel ***" + sftp.LastErrorText + "***");
            }

            // No search pattern is given, so every file in the client folder becomes a row.
            var immediatePendingFiles = System.IO.Directory.EnumerateFiles(TempLocation);
            foreach (var pendingFile in immediatePendingFiles)
            {
                DataRow row = result.NewRow();
                row["KeyField"] = pendingFile;
                row["Source"] = "sftp";
                result.Rows.Add(row);
            }

            // Marks the added rows Unchanged, so the returned table reports no pending changes.
            result.AcceptChanges();

            return result;
        }

        /// <summary>
        /// Both paths are made absolute and the folder gets exactly one trailing separator before a
        /// case-insensitive prefix test, so 'C:\Temp\AB2\x' is not inside 'C:\Temp\AB' while
        /// 'C:\Temp\AB\x' is.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            var baseFolder = System.IO.Path.GetFullPath(folder)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts every modification without acting on it and reports success.
        /// </summary>
        internal MessageResponse ModifyRecords(string repoName, Dictionary<string, object> info)
        {
            return MessageResponse.IsSuccessful();
        }


        /// <summary>
        /// The order is only queued as a JSON file here and a later send pass uploads it; a failure
        /// stored in ErrorMessage blocks new orders until a successful upload or IsOnline check
        /// clears it.
        /// </summary>
        internal MessageResponse SubmitNewOrder(Dictionary<string, object> info)
        {
            //Check Temp Folder
            if (!string.IsNullOrEmpty(ErrorMessage))
                return MessageResponse.HasFailed(ErrorMessage);

            ModifyOrder(info); //Updates Slim and Full models with correct values.
            SaveJsonOrder(info); //Save file to the TEMP folder.

            return MessageResponse.IsSuccessful(); //Next time this process runs it will send all Json files.
        }

        private void ModifyOrder(Dictionary<string, object> info)
        {
            // Dictionary.Add throws if 'OID' is already present, and a missing 'key' entry throws
            // KeyNotFoundException.
            info.Add("OID", info["key"]);
        }

        private DataTable jsonStringToTable(string jsonContent)
        {
            DataTable dt = JsonConvert.DeserializeObject<DataTable>(jsonContent);
            return dt;
        }

        /// <summary>
        /// Loads a JSON array of objects as a DataTable via Json.NET, then writes the column names
        /// as a header row and each row's values after it, tab-separated, into filePath.
        /// </summary>
        public string JsonToTSV(string jsonContent, string filePath)
        {
            using (var writer = new System.IO.StreamWriter(filePath))

            using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
            {
                csv.Configuration.Delimiter = "\t";
                using (DataTable dt = jsonStringToTable(jsonContent))
                {
                    foreach (DataColumn col in dt.Columns)
                    {
                        csv.WriteField(col.ColumnName);
                    }
                    csv.NextRecord();

                    foreach (DataRow row in dt.Rows)
                    {
                        for (var i = 0; i < dt.Columns.Count; i++)
                        {
                            csv.WriteField(row[i]);
                        }
                        csv.NextRecord();
                    }
                }
            }

            return filePath;
        }

        /// <summary>
        /// Example: with ClientCode 'AB', Environment 'T' and order key 'K1', the file is
        /// 'InterPartner~CV19_LWP~AB~T~T~&lt;yyyyMMddHHmmss&gt;~STOP~K1.json' in the parent temp
        /// folder.
        /// </summary>
        private string SaveJsonOrder(Dictionary<string, object> info)
        {
            var useCase = GetUseCase();
            var sendingJurisdiction = GetSendingJurisdiction();
            var receivingJurisdiction = GetReceivingJurisdiction();
            var sendingEnviroment = GetSendingEnvironment();
            var receivingEnviroment = GetReceivingEnvironment();
            var orderControlDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");

            var oid = GetOID(info);

            var fileName = FileNameStartsWith
                            + "~" + receivingJurisdiction
                            + "~" + sendingEnviroment
                            + "~" + receivingEnviroment
                            + "~" + orderControlDateTime
                            + "~STOP~" + oid + ".json";
            var jsonFilePath = System.IO.Path.Combine(Common.AppPath, Settings.TempLocation, fileName);

            // The saved dictionary already includes the OID entry added by ModifyOrder.
            FileStorage.DumpToFile(jsonFilePath, info);

            return jsonFilePath;
        }

        /// <summary>
        /// Uses the order's 'key' entry; a null value throws at ToString.
        /// </summary>
        private string GetOID(Dictionary<string, object> info)
        {
            return info["key"].ToString();
        }

        private string GetReceivingEnvironment()
        {
            return Settings.Environment;
        }

        private string GetSendingEnvironment()
        {
            return Settings.Environment;
        }

        private string GetReceivingJurisdiction()
        {
            return Settings.ClientCode;
        }

        private string GetSendingJurisdiction()
        {
            return "AIMSPlatform";
        }

        private string GetUseCase()
        {
            return "CV19_LWP";
        }

        /// <summary>
        /// Two text columns; GetResults adds one row per local result file.
        /// </summary>
        public DataTable CreateResultsTable()
        {
            var result = new DataTable();
            result.Columns.Add("KeyField");
            result.Columns.Add("Source");
            result.AcceptChanges();
            return result;
        }

        //Results PolLing
        private void DoSyncProcess()
        {
            // 'json' in any case uploads each order file as is, and any other value batches the
            // orders into TSV files; a null ExtensionType throws here.
            if (Settings.ExtensionType.ToLower() == "json")
                SendJsonFiles();
            else
                SendTSVFile();
        }

        /// <summary>
        /// Restores orders interrupted mid-batch, retries leftover TSV files, then packs queued
        /// JSON orders into TSV batches and uploads them; if the leftover retry fails, the pass
        /// returns before batching anything new.
        /// </summary>
        private void SendTSVFile()
        {
            // A .Pending file means an earlier pass read the order but did not finish; renaming it
            // back to .json returns it to this pass's batches.
            ReactivatePendingFiles();

            if (!SendTSVFilesToFTP())
                return;

            var tempFolder = System.IO.Path.Combine(Common.AppPath, Settings.TempLocation);

            const int numberOfOrdersToSend = 100;

            try
            {
                var sendingJurisdiction = GetSendingJurisdiction();
                var receivingJurisdiction = GetReceivingJurisdiction();
                var sendingEnviroment = GetSendingEnvironment();
                var receivingEnviroment = GetReceivingEnvironment();
                // The timestamp is taken once, so every batch file from this pass shares it and
                // only the Guid keeps their names apart.
                var orderControlDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");

                bool needGenerateTSVFile = true;

                while (needGenerateTSVFile)
                {
                    var fileName = $"{FileNameStartsWith}~{sendingJurisdiction}~{receivingJurisdiction}~{sendingEnviroment}~{receivingEnviroment}~{orderControlDateTime}~STOP~{Guid.NewGuid()}.tsv";

                    var tsvFilePath = System.IO.Path.Combine(Common.AppPath, Settings.TempLocation, fileName);

                    // Listing *.json again on each loop pass finds only orders not yet renamed to
                    // .Pending, which keeps one batch's orders out of the next.
                    var jsonFiles = System.IO.Directory.GetFiles(tempFolder, "*.json");

                    int countOrders = 0;
                    var jsonOrders = new List<Dictionary<string, object>>();

                    foreach (var file in jsonFiles)
                    {
                        if (countOrders > numberOfOrdersToSend)
                            break;

                        var jsonOrder = FileStorage.LoadFromFile<Dictionary<string, object>>(file);
                        ModifyForTSV(jsonOrder);
                        jsonOrders.Add(jsonOrder);

                        // Renaming to .Pending marks the order as batched; a same-named .Pending
                        // file is deleted first because File.Move fails when the target exists.
                        var archivedFile = System.IO.Path.ChangeExtension(file, ".Pending");
                        if (File.Exists(archivedFile)) File.Delete(archivedFile);
                        File.Move(file, archivedFile);

                        countOrders++;
                    }

                    // With no JSON orders left, the loop stops without writing an empty TSV.
                    if (jsonOrders.Count == 0)
                    {
                        needGenerateTSVFile = false;
                        break;
                    }

                    // The order dictionaries are serialized back into one JSON array so JsonToTSV
                    // can load them as a single table, with the keys as columns.
                    var json = FileStorage.Serialize(jsonOrders);

                    JsonToTSV(json, tsvFilePath);

                    // Example: 40 queued orders make one batch, and 40 < 99 ends the loop; a
                    // larger queue keeps producing batches until one comes back short or no JSON
                    // is left.
                    if (countOrders < (numberOfOrdersToSend - 1))
                    {
                        needGenerateTSVFile = false;
                    }
                }

                // Batched orders now live only in the TSV files, so their .Pending copies are
                // deleted before uploading; TSV files that fail to upload stay behind and are
                // retried at the start of the next pass.
                CleanOutFolder("*.Pending");
                SendTSVFilesToFTP();
            }
            catch (Exception ex)
            {
                // The error is stored rather than thrown, which makes SubmitNewOrder fail until a
                // later successful upload clears it.
                ErrorMessage = ex.ToString();
            }
        }

        /// <summary>
        /// Drops the 'patientDrugs' and 'patientTests' entries so they do not become TSV columns.
        /// </summary>
        private void ModifyForTSV(Dictionary<string, object> jo)
        {
            if (jo.ContainsKey("patientDrugs"))
                jo.Remove("patientDrugs");
            if (jo.ContainsKey("patientTests"))
                jo.Remove("patientTests");
        }

        private void ReactivatePendingFiles()
        {
            var tempFolder = System.IO.Path.Combine(Common.AppPath, Settings.TempLocation);

            if (!System.IO.Directory.Exists(tempFolder))
                System.IO.Directory.CreateDirectory(tempFolder);

            var files = System.IO.Directory.GetFiles(tempFolder, "*.Pending");

            foreach (var file in files)
            {
                var origFile = System.IO.Path.ChangeExtension(file, ".json");
                if (File.Exists(origFile)) File.Delete(origFile);
                File.Move(file, origFile);
            }
        }

        /// <summary>
        /// Deletes only matching files in the parent temp folder; the per-client results subfolder
        /// is not searched.
        /// </summary>
        private void CleanOutFolder(string ext)
        {
            var tempFolder = System.IO.Path.Combine(Common.AppPath, Settings.TempLocation);
            var files = System.IO.Directory.GetFiles(tempFolder, ext);

            foreach (var file in files)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Uploads each TSV in the temp folder and deletes it on success, stopping at the first
        /// failure and leaving that file and later ones for another try; it also returns true when
        /// there are no files.
        /// </summary>
        private bool SendTSVFilesToFTP()
        {
            var tempFolder = System.IO.Path.Combine(Common.AppPath, Settings.TempLocation);
            var files = System.IO.Directory.GetFiles(tempFolder, "*.tsv");
            try
            {
                foreach (var file in files)
                {
                    var result = SendFile(file);
                    if (result.IsGood)
                        File.Delete(file);
                    else
                    {
                        ErrorMessage = result.Message;
                        return false;
                    }
                    ErrorMessage = "";
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.ToString();
                return false;
            }
        }

        //Send all JSON files to the FTP SERVER
        private void SendJsonFiles()
        {
            var tempFolder = System.IO.Path.Combine(Common.AppPath, Settings.TempLocation);
            if (!System.IO.Directory.Exists(tempFolder))
                System.IO.Directory.CreateDirectory(tempFolder);
            var files = System.IO.Directory.GetFiles(tempFolder, "*.json");

            try
            {
                foreach (var file in files)
                {
                    var result = SendFile(file);
                    if (result.IsGood)
                        File.Delete(file);
                    else
                    {
                        // Unlike the TSV path, a failed upload both records ErrorMessage and
                        // rethrows, and the files after the failing one stay queued.
                        throw new Exception(result.Message);
                    }
                    ErrorMessage = "";
                }

            }
            catch (Exception ex)
            {
                ErrorMessage = ex.ToString();
                throw;
            }

        }

        /// <summary>
        /// Opens a new session per file, makes sure the outbox can be opened, then writes the local
        /// file to the outbox under the same file name.
        /// </summary>
        public MessageResponse SendFile(string filePath)
        {
            var fileName = System.IO.Path.GetFileName(filePath);

            using (var sftp = GetFTPConnection())
            {
                // A failure to open the outbox returns a failed response, while connection or
                // login errors from GetFTPConnection still throw.
                sftp.OpenDir(OutboxFolder);
                if (sftp.LastMethodSuccess != true)
                    return MessageResponse.HasFailed("FTP ERROR: Could not move to the folder on the ftp: " + sftp.LastErrorText);

                sftp.CreateDir(OutboxFolder);

                sftp.OpenDir(OutboxFolder);
                // Both remote and local paths get forward slashes before the upload calls.
                var outfile = System.IO.Path.Combine(OutboxFolder, fileName).Replace("\\", "/");
                var infile = filePath.Replace("\\", "/");
                // Open a file again for writing.  Cause any existing file to be overwritten.
                string fileHandle = sftp.OpenFile(outfile, "writeOnly", "createTruncate");

                // Upload from the local file to the SSH server.
                var success = sftp.UploadFile(fileHandle, infile);
                if (!success)
                    return MessageResponse.HasFailed("Error uploading to FTP: " + sftp.LastErrorText);

                return MessageResponse.IsSuccessful();
            }

        }

        /// <summary>
        /// Signals the polling loop, which notices after its current 30-second sleep; in JSON mode
        /// no source exists and this does nothing.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource?.Cancel();
        }

        CancellationTokenSource _cancellationTokenSource;
        CancellationToken _cancellationToken;

        private void PollProcess()
        {
            DoSyncProcess();
            if (Settings.ExtensionType.ToLower() == "json") return; //Only 1 send process, when user submits new order

            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            // The loop wakes every 30 s and counts ticks; when the count reaches GetInterval it
            // resets and runs a send pass. Example: UploadTimerInMinutes 5 gives an interval of
            // 10, so there is a pass every 10 ticks, about 5 minutes apart.
            Task.Factory.StartNew(() =>
            {
                int interval = GetInterval();
                int sinceLast = 0;
                while (true)
                {
                    Thread.Sleep(30000);
                    sinceLast++;
                    if (_cancellationToken.IsCancellationRequested)
                        return;
                    // Exceptions from a pass are swallowed so that one failure does not end the
                    // loop.
                    try
                    {
                        if (sinceLast >= interval)
                        {
                            sinceLast = 0;
                            DoSyncProcess();  //Download new results, do other stuff
                        }
                    }
                    catch
                    {
                    }
                }
            },
            _cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
        }

        /// <summary>
        /// Converts minutes to 30-second ticks; 0 or a negative value makes sinceLast &gt;=
        /// interval true on every tick, so a pass runs every 30 s.
        /// </summary>
        private int GetInterval() => Settings.UploadTimerInMinutes * 2;
    }
}
