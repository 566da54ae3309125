/*
 * Integration tests that drive Processor and JournalManager directly, and in one test the built
 * program as a child process, against the stub CORE folder and a local SFTP home. The constructor
 * deletes CoreService, Journals and Temp and empties the SFTP Inbox and Outbox, so each test
 * instance starts without leftover files. Tests that change the static Common.Settings restore it
 * in finally, because every later Processor reads the same object. TestClient lets a test script
 * each client call through delegate fields.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CORE;
using CORE.Interfaces;
using CORE.RequestAndResponses;
using CORE.Synchronizer;
using CORE.Synchronizing;
using NoLIMS.SyncSide;
using Xunit;

namespace Tests
{
    // the NoLIMS plug-in loaded by the program's Processor from its settings, against the CORE stand-in's folder
    // and the SFTP server that scripts/sftp-server.sh starts
    public class SyncJobTests
    {
        /// <summary>
        /// The SFTP home as seen on the local file system; tests put files into Inbox and read
        /// Outbox directly.
        /// </summary>
        private const String SftpHome = "/home/nolims";
        private readonly String _bin = AppContext.BaseDirectory;
        private readonly Processor _processor;
        private readonly String _core;

        public SyncJobTests()
        {
            // Set so that relative settings paths resolve in the test output folder, as
            // Program.Main does.
            Directory.SetCurrentDirectory(_bin);
            foreach (String folder in new[] { "CoreService", "Journals", "Temp" })
                if (Directory.Exists(Path.Combine(_bin, folder)))
                    Directory.Delete(Path.Combine(_bin, folder), true);
            // Directory.GetFiles throws when Inbox or Outbox is missing, so both must exist before
            // any test runs.
            foreach (String file in Directory.GetFiles(SftpHome + "/Inbox").Concat(Directory.GetFiles(SftpHome + "/Outbox")))
                File.Delete(file);
            // Created after the cleanup; _core is the stub's folder for this processor's CORE
            // location, where PutInCore drops items, journals and runners.
            _processor = new Processor();
            _core = Path.Combine(_bin, "CoreService", _processor.Core.ServiceCode);
        }

        private void PutInCore(String relativePath, String json)
        {
            // Creates any subfolder, such as Journals or TestOrder, before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_core, relativePath)));
            File.WriteAllText(Path.Combine(_core, relativePath), json);
        }

        private List<EmailSendRequest> Emails()
        {
            if (!Directory.Exists(Path.Combine(_core, "Emails")))
                return new List<EmailSendRequest>();
            // AllDirectories counts both queued mails and those moved to Emails/Sent; the file
            // names begin with ticks, so sorting by name gives the order they were queued in.
            return Directory.GetFiles(Path.Combine(_core, "Emails"), "*.json", SearchOption.AllDirectories)
                .OrderBy(Path.GetFileName).Select(FileStorage.LoadFromFile<EmailSendRequest>).ToList();
        }

        // starts the program as its users do and types commands into it
        [Fact]
        public void StartAnswersTypedCommandsAndStops()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "CORE.Synchronizer.dll")
            {
                WorkingDirectory = _bin,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            String output;
            using (Process program = Process.Start(start))
            {
                // Covers a command that prints, one that is unknown, one that breaks with "done"
                // and stop; closing input afterwards means the program also reaches end of input.
                program.StandardInput.Write("pending\nonline\nwhat\nrelogin\nstop\n");
                program.StandardInput.Close();
                // All output is read before waiting, so the child cannot block on a full output
                // pipe while the test waits for it to exit.
                output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
            }

            // Expects start-up to log a sync cycle before any typed command.
            Assert.Contains("BEGIN Do Sync Process", output);
            Assert.Contains("CORE: 0", output);
            Assert.Contains("NoLIMS: 0", output);
            Assert.Contains("NoLIMS is Online.", output);
            Assert.Contains("Commands: sync, online, pending", output);
            Assert.Contains("relogin: done.", output);
            Assert.Contains("LimsConnect Has been STOPPED!", output);
        }

        [Fact]
        public void OrderGoesOutAsTsv()
        {
            // Json.NET accepts the single-quoted JSON written here; the order has empty and extra
            // fields to check which ones the outgoing copy keeps.
            PutInCore("TestOrder/order1.json", "{'key': 'order1', 'clientKey': '', 'errors': [], 'patientName': 'Jane Roe', 'notes': '', 'patient': {'middleName': ''}, 'patientTests': [{'code': 'CV19'}], 'patientDrugs': []}");
            // In the stub, the file name j1 becomes the journal's JournalRecordKey.
            PutInCore("Journals/j1.json", "{'RepoName': 'TestOrder', 'CoreKey': 'order1', 'CrudAction': 'Upsert'}");

            _processor.DoSyncProcess();

            // Expects exactly one saved order in Temp whose name ends with the order key; "*"
            // stands for the one part that varies.
            String saved = Directory.GetFiles(Path.Combine(_bin, "Temp"), "InterPartner~CV19_LWP~NOLAB~T~T~*~STOP~order1.json").Single();
            JObject slim = JObject.Parse(File.ReadAllText(saved));
            Assert.Equal("order1", (String)slim["OID"]);
            Assert.Equal("CV19", (String)slim["patientTests"][0]["code"]);
            // The chain is null only if all four fields are absent from the saved copy.
            Assert.Null(slim["notes"] ?? slim["patient"] ?? slim["patientDrugs"] ?? slim["clientKey"]);

            // Constructing SFTPDataAccess alone is expected to turn the saved order into a TSV in
            // Outbox and to remove the JSON from Temp.
            new SFTPDataAccess(Common.Settings);

            String[] tsv = File.ReadAllLines(Directory.GetFiles(SftpHome + "/Outbox", "*.tsv").Single());
            Assert.Equal("key\tpatientName\tOID", tsv[0]);
            Assert.StartsWith("order1\t", tsv[1]);
            // A header line and one row for the single order.
            Assert.Equal(2, tsv.Length);
            Assert.Empty(Directory.GetFiles(Path.Combine(_bin, "Temp"), "*.json"));
        }

        [Fact]
        public void InJsonModeTheOrderFilesThemselvesGoOutAtStart()
        {
            Directory.CreateDirectory(Path.Combine(_bin, "Temp"));
            // An order file already in Temp is expected to go out unchanged when the extension
            // type is json.
            File.WriteAllText(Path.Combine(_bin, "Temp", "InterPartner~CV19_LWP~NOLAB~T~T~1~STOP~order2.json"), "{\"key\": \"order2\"}");
            Common.Settings.ExtensionType = "json";
            try
            {
                new SFTPDataAccess(Common.Settings);
            }
            finally
            {
                // Put back because Common.Settings is static and the other tests expect TSV.
                Common.Settings.ExtensionType = "tsv";
            }

            Assert.Contains("order2", File.ReadAllText(Directory.GetFiles(SftpHome + "/Outbox", "*~order2.json").Single()));
            Assert.Empty(Directory.GetFiles(Path.Combine(_bin, "Temp"), "*.json"));
        }

        [Fact]
        public void ResultFileComesInAsReportOfItsTestOrder()
        {
            PutInCore("TestOrder/order1.json", "{'key': 'order1', 'id': 'order1', 'clientKey': '', 'creationDate': '2026-12-10T09:00:00', 'errors': [], 'patientName': 'Jane Roe'}");
            // The test expects the order key, the outcome and the report key to be read from the
            // ~-separated fields of this name.
            String inboxFile = SftpHome + "/Inbox/InterPartner~CV19_LWP~NOLAB~a~b~c~20261210~d~order1~Positive~rep7.pdf";
            File.WriteAllText(inboxFile, "%PDF result");

            _processor.DoSyncProcess();

            Assert.False(File.Exists(inboxFile));
            JObject order = _processor.Core.Get("TestOrder", "order1");
            // Expected merge: outcome stays Pending while the reported value goes into
            // outcomePending, the report key is added to clientKey, and untouched fields such as
            // patientName remain.
            Assert.Equal("Pending", (String)order["outcome"]);
            Assert.Equal("Positive", (String)order["outcomePending"]);
            Assert.Equal("Complete", (String)order["status"]);
            Assert.Equal("<NoLIMS|rep7>", (String)order["clientKey"]);
            Assert.Equal("Jane Roe", (String)order["patientName"]);
            // Json.NET reads the stored base64 string back as bytes, so the report must carry the
            // PDF content unchanged.
            JObject report = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(_core, "Report")).Single()));
            Assert.Equal("order1", (String)report["attachedToKey"]);
            Assert.Equal("%PDF result", System.Text.Encoding.UTF8.GetString((Byte[])report["attachmentFileBytes"]));
            Assert.Empty(Directory.GetFiles(Path.Combine(_bin, "Temp", "NOLAB")));
        }

        [Fact]
        public void OfflineClientKeepsItsJournalsAndIsReportedOnce()
        {
            PutInCore("TestOrder/order1.json", "{'key': 'order1', 'errors': []}");
            PutInCore("Journals/j1.json", "{'RepoName': 'TestOrder', 'CoreKey': 'order1', 'CrudAction': 'Upsert'}");
            // Port 1 makes the SFTP connection fail, so NoLIMS counts as offline for both cycles.
            Common.Settings.Port = "1";
            try
            {
                _processor.DoSyncProcess();
                _processor.DoSyncProcess();
            }
            finally
            {
                Common.Settings.Port = "2222";
            }

            // The journal is kept pending for NoLIMS after both failed cycles.
            Assert.Equal(new[] { "NoLIMS: 1" }, _processor.HowManyPendingJournalsForClients());
            List<String> offline = Emails().Where(x => x.Subject == "NoLIMS: OFFLINE!").Select(x => x.ToEmail).ToList();
            // One OFFLINE mail per recipient after two cycles, the plug-in's support address and
            // ErrorEmail, shows the second cycle does not notify again.
            Assert.Equal(new[] { "lab-support@localhost", _processor.Settings.ErrorEmail }, offline);
        }

        [Fact]
        public void RunnerRunsOnTheClientAndIsArchivedWithItsResults()
        {
            PutInCore("Runners/r1.json", "{'MethodName': 'DownloadResultReports', 'ClientName': 'NoLIMS'}");

            _processor.DoSyncProcess();

            // The stub archives the CORE runner right away during the sync.
            Assert.True(File.Exists(Path.Combine(_core, "Archive", "r1.json")));
            String archived = null;
            // Polls for up to 50 × 100 ms = 5 s, so the .Synced copy can still appear after
            // DoSyncProcess returns; the match requires Results to be the Temp/NOLAB path.
            for (Int32 i = 0; i < 50 && archived == null; i++)
            {
                Thread.Sleep(100);
                archived = Directory.GetFiles(Path.Combine(_bin, "Journals", "NoLIMS"), "*.Synced")
                    .Select(File.ReadAllText).FirstOrDefault(x => x.Contains("Results\": \"" + Path.Combine(_bin, "Temp", "NOLAB")));
            }
            Assert.NotNull(archived);
            // No .Runner file is left in the NoLIMS queue.
            Assert.Empty(JournalManager.GetMethodRunners("NoLIMS"));
        }

        [Fact]
        public void JournalFailingThreeTimesBecomesAnErrorJournalWithItsInfoAndEmail()
        {
            // A journal in CORE's own queue whose key names a file that does not exist under
            // Temp/NOLAB; the test expects its processing to fail with an index error.
            JournalManager.SaveJournal(_processor.Core.ServiceCode, new JournalRecord()
            {
                From = "NoLIMS",
                RepoName = "Report",
                ItemKey = "rep9",
                JournalRecordKey = Path.Combine(_bin, "Temp", "NOLAB", "broken.Pending")
            });

            // Each pass counts one attempt; after two there are 2 attempts and no mail, and the
            // third moves the journal to .Error.
            _processor.ProcessCoreJournals();
            _processor.ProcessCoreJournals();
            Assert.Equal(2, JournalManager.GetStoredJournals(_processor.Core.ServiceCode, 0).Single().SyncAttempts);
            Assert.Empty(Emails());
            _processor.ProcessCoreJournals();

            String queue = Path.Combine(_bin, "Journals", _processor.Core.ServiceCode);
            // A count of 0 makes GetStoredJournals return every pending and skipped journal.
            Assert.Empty(JournalManager.GetStoredJournals(_processor.Core.ServiceCode, 0));
            Assert.Single(Directory.GetFiles(queue, "*.Error"));
            // The .ERRORINFO file beside the error journal holds the exception text.
            Assert.Contains("Index was outside the bounds of the array", File.ReadAllText(Directory.GetFiles(queue, "*.ERRORINFO").Single()));
            EmailSendRequest email = Emails().Single();
            Assert.Equal(_processor.Settings.ErrorEmail, email.ToEmail);
            Assert.StartsWith("Error Synchronizing to CORE", email.Subject);
        }

        /// <summary>
        /// Registers the client and queues one TestOrder journal for it with the given attempt
        /// count, so a test can start one failure short of the limit.
        /// </summary>
        private void AddClientWithJournal(String name, TestClient client, Int32 syncAttempts)
        {
            _processor.ClientSynchronizers.Add(name, client);
            JournalManager.SaveJournal(name, new JournalRecord()
            {
                RepoName = "TestOrder",
                CoreKey = name + "-order",
                SyncAttempts = syncAttempts,
                RepoItem = JObject.Parse("{'key': '" + name + "-order', 'errors': []}")
            });
        }

        [Fact]
        public void SystemGoingOfflineDuringAJournalKeepsItForTheNextCycle()
        {
            // The update fails with a connection-refused message; the 20 s Wait keeps the test
            // from hanging if processing never ends.
            _processor.ClientSynchronizers.Add("C", new TestClient() { Updating = () => throw new Exception("No connection could be made because the target machine actively refused it") });
            JournalManager.SaveJournal(_processor.Core.ServiceCode, new JournalRecord() { From = "C", RepoName = "Report", ItemKey = "rep1" });
            Assert.True(Task.Run(() => _processor.ProcessCoreJournals()).Wait(20000));
            // The journal is kept for the next cycle instead of being counted as failed.
            Assert.Single(JournalManager.GetStoredJournals(_processor.Core.ServiceCode, 0));

            // A throws ClientOfflineException; B reports online until its add fails, and from then
            // on offline.
            AddClientWithJournal("A", new TestClient() { Adding = () => throw new ClientOfflineException("A is down") }, 0);
            Boolean bOnline = true;
            AddClientWithJournal("B", new TestClient() { Online = () => bOnline, Adding = () => { bOnline = false; throw new Exception("B is down"); } }, 0);

            Assert.True(Task.Run(() => _processor.ProcessClientJournals()).Wait(20000));
            Assert.Single(JournalManager.GetStoredJournals("A", 0));
            // B's journal is kept, with LastError saying the client went offline.
            Assert.Equal("Client OFFLINE", JournalManager.GetStoredJournals("B", 0).Single().LastError);
        }

        [Fact]
        public void ClientsSyncedTogetherEachReportTheirOwnFailedJournal()
        {
            // B's online check waits until A starts adding, and A throws only after B has received
            // its sync information, so B's information is set before A fails.
            ManualResetEventSlim aAdding = new ManualResetEventSlim(), bInformed = new ManualResetEventSlim();
            // A starts at 2 attempts, so this one failure should write A's error info.
            AddClientWithJournal("A", new TestClient() { Adding = () => { aAdding.Set(); bInformed.Wait(20000); throw new Exception("A failed"); } }, 2);
            AddClientWithJournal("B", new TestClient() { Online = () => aAdding.Wait(20000), Informed = () => bInformed.Set() }, 0);

            // The 20 s waits bound the test if the two clients are not run at the same time.
            _processor.ProcessClientJournals();

            JObject info = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(_bin, "Journals", "A"), "*.ERRORINFO").Single()));
            Assert.Equal("A", (String)info["To"]);
            // The error info must name A and A's journal, not the information set later for B.
            Assert.Equal("A-order", (String)info["FromKey"]);
        }
    }

    // a client plug-in whose answers the test sets
    public class TestClient : IClientSynchronizer
    {
        /// <summary>
        /// The defaults succeed or do nothing; each test replaces only the calls it needs.
        /// </summary>
        public Func<Boolean> Online = () => true;
        public Action Adding = () => { };
        public Action Informed = () => { };
        public Action Updating = () => { };
        public String SupportEmailAddress => "test-lab@localhost";
        /// <summary>
        /// Online is called each time IsOnline is read, so a test can change the answer between
        /// calls.
        /// </summary>
        public MessageResponse IsOnline => Online() ? MessageResponse.IsSuccessful() : MessageResponse.HasFailed("offline");
        public void Setup(String name, SynchronizerSettings settings, CoreConnectionV8 core) { }
        public List<JournalIndex> GetNextJournals() => new List<JournalIndex>();
        public void ProcessingJournal(String journalKey) { }
        public void ArchieveJournal(String journalKey) { }
        public JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem) { Updating(); return null; }
        public void AfterUpdateToCoreItemJournal(String repoName, String key, JObject coreItem) { }
        /// <summary>
        /// A throwing Adding replaces the successful KeyResponse with that exception.
        /// </summary>
        public KeyResponse AddNewItem(String repoName, String json) { Adding(); return new KeyResponse() { Compete = true }; }
        public KeyResponse UpdateItem(String repoName, String clientKey, String json) => new KeyResponse() { Compete = true };
        public void DeleteItem(String repoName, String clientKey) { }
        public void SetCurrentSyncInformation(SynchronizeProcessInfo info) { Informed(); }
        public void InformPersonal(SynchronizeProcessInfo info) { }
        public void RunMethod(RunnerInfo runner) { }
        public void CleanUpArchives() { }
    }
}
