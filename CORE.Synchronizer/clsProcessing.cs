/*
 * Runs a Windows-style synchronizer that moves journal records between a central CORE service and
 * a set of plug-in client synchronizers loaded by reflection from settings files. Each sync pass
 * pulls journals and runners from the service, pushes queued journals out to each client in
 * parallel, pulls new journals from each client in parallel, then pushes those client journals
 * into the service. Pending journals live in per-system queues managed through JournalManager and
 * keyed by the service code or client name. Offline systems are tracked in a shared list so
 * support is emailed at most every thirty minutes, and failing journals are retried up to three
 * attempts before being moved to an error state and reported. SpinUp must run before anything
 * else, and the constructor calls it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CORE.Support;
using CORE.Synchronizing;
using CORE.Repositories;
using CORE.Interfaces;
using CORE.Settings;
using CORE.RequestAndResponses;

namespace CORE.Synchronizer
{
    /// <summary>
    /// Owns the settings, the CORE connection and the client synchronizers, and drives the polling
    /// loop that repeats DoSyncProcess; one instance holds all shared state for the service.
    /// </summary>
    internal class Processor
    {
        /// <summary>
        /// Loaded once by SpinUp; the Settings getter reloads through SpinUp if this is still null.
        /// </summary>
        private SynchronizerSettings _settings = null;
        /// <summary>
        /// Replaced with a fresh logger at the start of every DoSyncProcess run, so each pass
        /// writes its own log; the SyncStatus getter only creates one when none exists yet.
        /// </summary>
        private StatusLogger _syncStatus;
        /// <summary>
        /// Starts as the built-in connection and may be swapped by SpinUp for an instance loaded
        /// from the configured CoreConnector library.
        /// </summary>
        private CoreConnectionV8 _core = null;
        /// <summary>
        /// Created in PollProcess; Stop cancels it, and the polling loop checks the token after
        /// each sleep.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancellationToken;

        private string SettingsFileName { get { return "CORE.Synchronizer.Settings.Json"; } }

        /// <summary>
        /// Built in SpinUp from the loaded settings; the methods here call JournalManager through
        /// static members, so this instance is not read anywhere in this class.
        /// </summary>
        private JournalManager Journalize { get; set; }

        private StatusLogger SyncStatus
        {
            get
            {
                if (_syncStatus == null)
                    _syncStatus = new StatusLogger("ProcessingNOW.log");
                return _syncStatus;
            }
        }

        /// <summary>
        /// Counts loop iterations of DoSyncProcess across runs; when it passes 5 on a successful
        /// iteration, cleanup runs on the service and clients and the count resets.
        /// </summary>
        private Int32 SyncCount { get; set; } = 0;

        /// <summary>
        /// Keyed by the synchronizer name from settings; SpinUp leaves out any client whose library
        /// fails to load or set up, and a duplicate name makes Dictionary.Add throw, which is
        /// caught and reported so only the first one stays.
        /// </summary>
        public Dictionary<string, IClientSynchronizer> ClientSynchronizers { get; } = new Dictionary<string, IClientSynchronizer>();

        /// <summary>
        /// Systems currently known to be offline, with the time they went down and the earliest
        /// time another notification may be sent; ProcessCoreJournals also uses it to skip journals
        /// from a listed source.
        /// </summary>
        private List<OffLineSystems> NotifiedSystems = new List<OffLineSystems>();
        /// <summary>
        /// Set by the per-client retrieval tasks when any client hands over at least one journal,
        /// so DoSyncProcess runs another pass even when the service had nothing new.
        /// </summary>
        private Boolean _clientHasJournals = false;

        /// <summary>
        /// Loading happens eagerly, so settings, the connection and every client synchronizer exist
        /// before Start is called.
        /// </summary>
        public Processor()
        {
            SpinUp();
        }

        /// <summary>
        /// Lazily rebuilds everything through SpinUp if the connection is missing, which also
        /// reloads settings and clients.
        /// </summary>
        public CoreConnectionV8 Core
        {
            get
            {
                if (_core == null)
                    SpinUp();
                return _core;
            }
        }

        // each client's task keeps its own sync info
        private readonly AsyncLocal<SynchronizeProcessInfo> _syncInfo = new AsyncLocal<SynchronizeProcessInfo>();
        /// <summary>
        /// Backed by AsyncLocal, so a value set inside one client's Task.Run stays in that task's
        /// flow and does not leak to tasks running for other clients.
        /// </summary>
        public SynchronizeProcessInfo SyncInfo
        {
            get { return _syncInfo.Value; }
            set { _syncInfo.Value = value; }
        }

        /// <summary>
        /// Falls back to SpinUp when unset, the same way Core does.
        /// </summary>
        public SynchronizerSettings Settings
        {
            get
            {
                if (_settings == null)
                    SpinUp();
                return _settings;
            }
        }

        /// <summary>
        /// Works out the folder of the running assembly from CodeBase, which is a file URI;
        /// Path.GetDirectoryName turns it into a path that still starts with the scheme, so a
        /// "file:\" prefix of six characters or a "file:" prefix of five is cut off to leave a
        /// plain directory path.
        /// </summary>
        private string AppPath
        {
            get
            {
                string p = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                // The longer prefix is checked first because "file:\" also starts with "file:",
                // and cutting only five characters would leave a leading backslash.
                if (p.StartsWith(@"file:\"))
                    p = p.Substring(6);
                else if (p.StartsWith("file:")) p = p.Substring(5);
                return p;
            }
        }

        /// <summary>
        /// Display name used in logs, offline tracking and email subjects; offline entries are
        /// matched by this exact string.
        /// </summary>
        internal string CoreName //  this is just to make my life easier.
        {
            get
            {
                // ServiceCode may throw when the service cannot be reached, in which case the name
                // falls back to the configured API location so logging still works.
                try
                {
                    String Name = "CORE [" + Core.ServiceCode + "]";
                    return Name;
                }
                catch
                {
                    return "CORE [@" + Settings.CoreAPILocation + "]";
                }
            }
        }

        /// <summary>
        /// Converts the configured minutes into milliseconds for the polling loop; for example 5
        /// minutes gives 5 * 60 * 1000 = 300000.
        /// </summary>
        private Int32 GetInterval()
        {
            return Settings.SyncIntervalInMinutes * 60 * 1000;
        }

        /// <summary>
        /// Runs one sync pass synchronously on the calling thread before starting the background
        /// polling loop, so the first pass finishes before Start returns.
        /// </summary>
        public void Start()
        {
            DoSyncProcess();
            PollProcess();
        }

        /// <summary>
        /// Cancelling only stops the loop at its next check, which can be up to 30 seconds later; a
        /// sync pass already running is not interrupted.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource?.Cancel();
            StatusLogger.AddToSlack("LimsConnect Has been STOPPED!");
        }

        /// <summary>
        /// Starts a long-running background task that wakes every 30 seconds and runs DoSyncProcess
        /// once enough time has built up.
        /// </summary>
        private void PollProcess()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            StatusLogger.AddToSlack("LimsConnect is Starting!");
            Task.Factory.StartNew(() =>
            {
                // Read once when the loop starts, so a settings change takes effect only after a
                // restart of the processor.
                int interval = GetInterval();
                Int32 count = 0;
                while (true)
                {
                    Thread.Sleep(30000);
                    // Each wake adds 30001 to the tally; with a 300000 interval the tenth wake
                    // reaches 300010 and triggers a pass, then the tally returns to zero.
                    count += 30001;
                    if (_cancellationToken.IsCancellationRequested)
                        return;
                    // Any exception from a pass is swallowed so the loop keeps running;
                    // DoSyncProcess already logs its own failures.
                    try
                    {
                        if (count >= interval)
                        {
                            count = 0;
                            DoSyncProcess();
                        }
                    }
                    catch { }
                }
            }, _cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs one full sync cycle, repeating the four steps while the service or any client still
        /// supplies journals, and stops early when the service goes offline.
        /// </summary>
        internal void DoSyncProcess()
        {
            _syncStatus = new StatusLogger("ProcessingNOW.log");
            try
            {
                SyncStatus.BeginBranch("Do Sync Process");
                // The connection is handed the fresh logger for this pass and its login is reset
                // so each pass authenticates again.
                Core.SetLogger(SyncStatus);
                Core.ResetLogin();
                Boolean queryForMoreJournals = true;
                Boolean okSoFar = false;
                // Stays true while RetrieveJournalsFromService returns true or, failing that,
                // while a client supplied journals during this iteration.
                while (queryForMoreJournals)
                {
                    if (!IsCoreOnline())
                    {
                        break;
                    }
                    try
                    {
                        // Marks this iteration as healthy until a CoreOfflineException proves
                        // otherwise; cleanup and notifications depend on it.
                        okSoFar = true;
                        // Order matters: service journals are queued first, then sent to clients,
                        // then client journals are queued, then sent to the service, so a pass
                        // moves data both ways.
                        queryForMoreJournals = RetrieveJournalsFromService();
                        ProcessClientJournals();
                        RetrieveJournalsFromClients();
                        if (!queryForMoreJournals) queryForMoreJournals = _clientHasJournals;
                        ProcessCoreJournals();
                    }
                    catch (CoreOfflineException x)
                    {
                        okSoFar = false;
                        NotifyOffline(CoreName, x, null);
                        break;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        SyncCount += 1;
                        if (SyncCount > 5 && okSoFar)
                        {
                            Core.TellCoreToCleanUp();
                            RunCleanUpOnClients();
                            SyncCount = 0;
                        }
                    }
                }
                // Service notifications are processed only when the last iteration finished
                // without a service outage.
                if (okSoFar)
                    Core.ProcessNotifications();
                SyncStatus.LogEvent("Finished - " + DateTime.Now.ToLongTimeString());
            }
            catch (Exception x)
            {
                SyncStatus.LogError("Complete Failure! \n " + x.ToString());
            }
            finally
            {
                SyncStatus.EndBranch("Do Sync Process");
                SyncStatus.FinishLog();
            }
        }

        internal void ProcessNotifications()
        {
            Core.ProcessNotifications();
        }

        /// <summary>
        /// Loads settings, builds the service connection and loads every client synchronizer; it is
        /// the single place where this object's configuration is created.
        /// </summary>
        private void SpinUp()
        {
            String FilePath = Path.Combine(AppPath, SettingsFileName);
            SynchronizerSettings setting = new SynchronizerSettings();
            // When no settings file exists, the defaults are written out so an operator has a file
            // to edit, and the defaults are used for this run.
            if (File.Exists(FilePath))
                setting = FileStorage.LoadFromFile<SynchronizerSettings>(FilePath);
            else
                FileStorage.DumpToFile(FilePath, setting);

            // Every file ending in .CORE.json next to the assembly can add synchronizer entries;
            // their lists are appended to the main settings, so an entry in several files is added
            // several times.
            var files = Directory.GetFiles(AppPath, "*.CORE.json");
            foreach (String file in files)
            {
                AllBusinessSetting AllSettings = FileStorage.LoadFromFile<AllBusinessSetting>(file);
                if (AllSettings.Synchronizers != null)
                    setting.Synchronizers.AddRange(AllSettings.Synchronizers);
            }

            _settings = setting;
            // The core connection below is built before the optional connector so there is always
            // a usable instance even if the plug-in fails to load.
            Journalize = new JournalManager(this.Settings);
            _core = new CoreConnectionV8(this.Settings.CoreAPILocation, this.Settings.CoreUser, this.Settings.CorePass, false, this.Settings.UseProxy);

            // A configured connector library replaces the built-in connection; the loaded type
            // must derive from CoreConnectionV8 or the cast throws and is reported to Slack,
            // leaving the built-in connection in place.
            if (this.Settings.CoreConnector != null)
            {
                try
                {
                    String libFile = this.Settings.CoreConnector.LibraryFile;
                    // Assembly.LoadFrom then CreateInstance needs the full type name in Namespace
                    // and a public parameterless constructor; CreateInstance returns null when the
                    // type is not found.
                    var libAssn = Assembly.LoadFrom(libFile);
                    var lib = libAssn.CreateInstance(this.Settings.CoreConnector.Namespace);
                    _core = (CoreConnectionV8)lib;
                    _core.Setup(this.Settings.CoreAPILocation, this.Settings.CoreUser, this.Settings.CorePass, false, this.Settings.UseProxy);
                }
                catch (Exception ex)
                {
                    StatusLogger.AddToSlack("There was an Error starting [COREConnector]\n ::::::Error:::::: \n " + ex.ToString());
                }
            }
            var bSettings = this.Settings.Synchronizers;
            // Each client is loaded independently, so one bad library is reported and skipped
            // without stopping the others.
            bSettings.ForEach(clientSyncInfo =>
            {
                try
                {
                    String libFile = clientSyncInfo.LibraryFile;
                    var libAssn = Assembly.LoadFrom(libFile);
                    IClientSynchronizer sync = (IClientSynchronizer)libAssn.CreateInstance(clientSyncInfo.Namespace);
                    // Core is passed in after any connector swap so every client shares the same
                    // service connection instance.
                    sync.Setup(clientSyncInfo.Name, this.Settings, Core);
                    ClientSynchronizers.Add(clientSyncInfo.Name, sync);
                }
                catch (Exception ex)
                {
                    StatusLogger.AddToSlack("There was an Error starting [" + clientSyncInfo.Name + "]\n ::::::Error:::::: \n " + ex.ToString());
                }

            });
        }

        /// <summary>
        /// Archives old data on each reachable client and deletes .Synced journal files older than
        /// 30 minutes from both the client folder and the service folder.
        /// </summary>
        private void RunCleanUpOnClients()
        {
            SyncStatus.BeginBranch("Run Clean Up On Clients");
            foreach (KeyValuePair<String, IClientSynchronizer> kvp in ClientSynchronizers)
            {
                var clientName = kvp.Key;
                var client = kvp.Value;
                try
                {
                    // Client archive cleanup runs only when the client answers; the local file
                    // cleanup below runs either way.
                    if (IsClientOnLine(clientName, client))
                        client.CleanUpArchives();
                    String destLocation = Path.Combine(this.Settings.JournalLocation, clientName);
                    // The folder is created when missing so GetFiles does not throw on a client
                    // that has never synced.
                    if (!Directory.Exists(destLocation))
                        Directory.CreateDirectory(destLocation);
                    String[] syncedFiles = Directory.GetFiles(destLocation, "*.Synced");
                    foreach (String file in syncedFiles)
                    {
                        try
                        {
                            FileInfo f = new FileInfo(file);
                            // A file created at 10:00 is kept until its creation time plus 30
                            // minutes, 10:30, is earlier than now, so it is deleted on the first
                            // cleanup after 10:30.
                            if (f.CreationTime.AddMinutes(30) < DateTime.Now)
                            {
                                SyncStatus.LogEvent("Deleting Journal Old File: " + Path.GetFileName(file));
                                File.Delete(file);
                            }
                        }
                        catch { }
                    }
                }
                catch (ClientOfflineException x)
                {
                    NotifyOffline(clientName, x, client);
                }
                // Sits inside the client loop, so the service folder is cleaned once per client;
                // with no clients it is not cleaned at all.
                String CoreJounalStorage = Path.Combine(this.Settings.JournalLocation, Core.ServiceCode);
                if (!Directory.Exists(CoreJounalStorage))
                    Directory.CreateDirectory(CoreJounalStorage);
                String[] CoreSyncedFiles = Directory.GetFiles(CoreJounalStorage, "*.Synced");

                foreach (String file in CoreSyncedFiles)
                {
                    try
                    {
                        FileInfo f = new FileInfo(file);
                        if (f.CreationTime.AddMinutes(30) < DateTime.Now)
                        {
                            SyncStatus.LogEvent("Deleting Journal Old File: " + Path.GetFileName(file));
                            File.Delete(file);
                        }
                    }
                    catch { }
                }
            }
            SyncStatus.EndBranch("Run Clean Up On Clients");
        }

        /// <summary>
        /// Drains the service journal feed in pages of 50, tags each journal and fans it out to
        /// client queues, then picks up pending runners; returns true when anything was received.
        /// </summary>
        internal Boolean RetrieveJournalsFromService() //this pulls journals from the Service
        {
            try
            {
                SyncStatus.BeginBranch("Retrieve Journals From " + CoreName);
                // When this step is disabled, returning false means the service contributes
                // nothing to the decision to loop again.
                if (!this.Settings.EnabledSteps.DoGetJournalsFromCore)
                    return false;
                Boolean moreJournalsToProcess = false;
                Int32 count = 0;
                while (true)
                {
                    // A full page of 50 means more may be waiting, so the loop asks again; a page
                    // shorter than 50 or an empty page ends it.
                    var list = Core.GetServiceJournals(50);
                    if (list.Count < 1)
                    {
                        break;
                    }
                    foreach (JournalRecord journal in list)
                    {
                        // Set before the archive check, so a journal that fails to archive still
                        // counts as work found and keeps DoSyncProcess looping.
                        moreJournalsToProcess = true;
                        journal.From = CoreName;
                        journal.SyncAttempts = 0;
                        // Test orders and reports receive priority 900 and every other repository
                        // 800; the value is stored on the journal for JournalManager's queue.
                        if (journal.RepoName == "TestOrder" || journal.RepoName == "Report" || journal.RepoName == "Reporting")
                            journal.Priority = 900;
                        else
                            journal.Priority = 800;
                        // A journal is only distributed after the service accepts the archive, so
                        // a failed archive leaves it on the service to be fetched again rather
                        // than queued twice.
                        if (!Core.ArchiveJournal(journal.JournalRecordKey))
                            continue;
                        JournalManager.DistributJournalToOtherClients(journal);
                        count++;
                        SyncStatus.LogEvent("Received [" + journal.Title + "]");
                    }
                    if (list.Count < 50)
                    {
                        break;
                    }
                }
                SyncStatus.LogEvent(String.Format("Retrieved {0} Journals from {1};", count, CoreName));

                //try to pick up runners from the service that need to added to the queue for the clients
                var runners = Core.GetServiceRunners(50);
                foreach (RunnerInfo runner in runners)
                {
                    moreJournalsToProcess = true;
                    JournalManager.DistributRunner(runner);
                    Core.ArchiveJournal(runner.FromKey);
                    SyncStatus.LogEvent("RUNNER: [" + runner.MethodName + "]");
                    count++;
                }

                return moreJournalsToProcess;
            }
            catch (CoreOfflineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("ERROR retrieving journal from CORE Service! \n Error: " + ex.Message, ex);
            }
            finally
            {
                SyncStatus.EndBranch("Retrieve Journals From CORE Service " + CoreName);
            }
        }

        /// <summary>
        /// Asks every client for its next journals in parallel, one task per client, and waits for
        /// all of them before returning.
        /// </summary>
        internal void RetrieveJournalsFromClients() //this pulls journals from the clients
        {
            // Clearing the value here stops the tasks below from inheriting a SyncInfo from
            // earlier work on this flow.
            SyncInfo = null;
            SyncStatus.BeginBranch("Retrieve Journals From Clients");
            if (!this.Settings.EnabledSteps.DoGetJournalsFromClients)
                return;
            try
            {
                // Reset before the tasks start; any task that saves a journal sets it back to
                // true.
                _clientHasJournals = false;
                List<Task> tasks = new List<Task>();
                foreach (KeyValuePair<String, IClientSynchronizer> kvp in ClientSynchronizers)
                {
                    var name = kvp.Key;
                    var sync = kvp.Value;
                    // Clears the client's current sync context so retrieval is not tied to the
                    // last journal it handled.
                    sync.SetCurrentSyncInformation(null);
                    tasks.Add(Task.Run(() => GetNextJournalsFromClient(name, sync)));
                }
                Task.WaitAll(tasks.ToArray());


            }
            finally
            {
                SyncStatus.EndBranch("Retrieve Journals From Clients");
            }
        }

        /// <summary>
        /// Runs inside a task for one client: each journal index is converted to a full record,
        /// queued for the service, and acknowledged to the client.
        /// </summary>
        private void GetNextJournalsFromClient(String clientName, IClientSynchronizer sync)
        {
            Int32 count = 0;
            try
            {
                var journals = sync.GetNextJournals();
                foreach (JournalIndex idx in journals)
                {
                    // Null entries in the client's list are skipped.
                    if (idx == null)
                        continue;
                    // The index is round-tripped through JSON so any properties it shares by name
                    // with JournalRecord are copied onto a new record.
                    JournalRecord journal = JObject.FromObject(idx).ToObject<JournalRecord>();
                    try
                    {
                        journal.From = clientName;
                        journal.SyncAttempts = 0;
                        // Queued under the service code, which is the queue ProcessCoreJournals
                        // later reads.
                        JournalManager.SaveJournal(Core.ServiceCode, journal);
                        SyncStatus.LogEvent("[" + clientName + "] Received [" + journal.Title + "]");
                        // The client is told only after the journal has been saved, so a failed
                        // save leaves the journal with the client for the next pass.
                        sync.ProcessingJournal(journal.JournalRecordKey);
                        _clientHasJournals = true;
                        count++;
                    }
                    catch (CoreOfflineException cx)
                    {
                        NotifyOffline(CoreName, cx);
                        return;
                    }
                    catch (ClientOfflineException cx1)
                    {
                        NotifyOffline(clientName, cx1, sync);
                        return;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                SyncStatus.LogEvent(String.Format("Retrieved {0} journals from [{1}]", count, clientName));
            }
            catch (ClientOfflineException x)
            {
                NotifyOffline(clientName, x, sync);
            }
            catch (Exception x)
            {
                SendErrorToSupport("Error trying to retrieve Journals from " + clientName + ", Process has Stopped!", x, sync);
            }
        }

        /// <summary>
        /// Triggers the same cleanup DoSyncProcess runs every sixth iteration, unless the DoCleanUp
        /// step is disabled.
        /// </summary>
        internal void CleanUp()
        {
            SyncStatus.BeginBranch("CleanUp");
            if (!this.Settings.EnabledSteps.DoCleanUp)
                return;
            Core.TellCoreToCleanUp();
            RunCleanUpOnClients();
        }

        /// <summary>
        /// Sends queued client journals to the service one at a time: each client record is matched
        /// to its service counterpart, rebuilt by the client, sent, then fanned out to the other
        /// clients and archived on both sides.
        /// </summary>
        internal void ProcessCoreJournals() //this pushes changes from the clients to the Service
        {
            SyncStatus.BeginBranch("Process Core Journals " + CoreName);
            if (!this.Settings.EnabledSteps.DoProcessJournalsFromClientsToCore)
                return;
            try
            {
                if (!IsCoreOnline())
                {
                    SyncStatus.LogEvent("CORE [" + Core.ServiceCode + "] is Offline.");
                    return;
                }
                // Journals skipped earlier are put back into the queue before the loop so they get
                // another attempt this pass.
                JournalManager.ReprocessSkippedJournals(Core.ServiceCode);
                while (true)
                {
                    JournalRecord journal = JournalManager.GetNextJournal(Core.ServiceCode);
                    if (journal == null)
                    {
                        break;
                    }
                    // Journals from a source already known to be offline are skipped without
                    // contacting it, keeping them queued for later.
                    var target = NotifiedSystems.FirstOrDefault(x => x.Name == journal.From);
                    if (target != null)
                    {
                        journal.LastError = journal.From + " is Offline!";
                        JournalManager.SkipJournal(journal);
                        continue;
                    }

                    // Indexing the dictionary throws KeyNotFoundException when From names no
                    // loaded client.
                    IClientSynchronizer client = ClientSynchronizers[journal.From];
                    if (!IsClientOnLine(journal.From, client))
                    {
                        SyncStatus.LogEvent("ERROR: Client [" + journal.From + "] is Offline! ");
                        journal.LastError = journal.From + " is Offline!";
                        JournalManager.SkipJournal(journal);
                        continue;
                    }
                    SyncStatus.LogEvent("Processing " + journal.Title + ".");
                    // The sync context is rebuilt for every journal, and the same object is given
                    // to the logger and later to the client so all three record the same item.
                    SyncInfo = new SynchronizeProcessInfo(journal);
                    SyncInfo.FromKey = journal.ItemKey;
                    SyncInfo.ClientKey = journal.ItemKey;
                    SyncInfo.From = journal.From;
                    SyncInfo.FromRepo = journal.ItemLocation;
                    SyncInfo.ToRepo = journal.RepoName;
                    SyncInfo.To = CoreName;
                    SyncInfo.StepName = "ProcessCoreJournals";
                    SyncStatus.CurrentSyncInfo = SyncInfo;
                    try
                    {
                        String clientItemId = SyncInfo.FromKey;

                        SyncStatus.LogEvent("Searching for ClientKey " + SyncInfo.From + "." + clientItemId + " in " + SyncInfo.To + ".");
                        // The service returns the existing item linked to this client key, or a
                        // new one; null means the service refuses the record, so the journal is
                        // archived on both sides and dropped.
                        JObject correspondingItems = Core.GetOrNewByClientKey(SyncInfo.ToRepo, SyncInfo.From, SyncInfo.FromKey);
                        if (correspondingItems == null)
                        {
                            SyncStatus.LogEvent("KILLED by " + SyncInfo.To + " - does not want this record " + SyncInfo.From + "." + SyncInfo.FromKey + ".");
                            JournalManager.ArchiveJournal(journal);
                            client.ArchieveJournal(journal.JournalRecordKey);
                            continue;
                        }
                        JObject foundItem = JObject.Parse(correspondingItems.ToString());

                        if (foundItem.Get("key").HasValues)
                            SyncStatus.LogEvent("Found: " + SyncInfo.From + "." + clientItemId + " == " + ((String)foundItem.Get("key")));
                        client.SetCurrentSyncInformation(SyncInfo);

                        SyncStatus.LogEvent("Retrieving from " + SyncInfo.From + " - [" + SyncInfo.FromRepo + "." + clientItemId + "] ...");
                        // The client fills the service item with its data; a null result means the
                        // client declines to sync this record, handled like a refusal.
                        JObject coreItem = client.UpdateCoreJournalItem(journal, correspondingItems);
                        if (coreItem == null)
                        {
                            SyncStatus.LogEvent("KILLED by " + SyncInfo.From + ", does not want this Synced ...");
                            SyncStatus.LogEvent(String.Join("\n.....", SyncInfo.Log.ToArray()));
                            JournalManager.ArchiveJournal(journal);
                            client.ArchieveJournal(journal.JournalRecordKey);
                            continue;
                        }

                        // Identity fields from the service copy replace whatever the client put
                        // there, so the item sent back keeps the service's key, id, client key and
                        // creation date.
                        if (!String.IsNullOrEmpty(((String)foundItem.Get("key")).Trim()))
                            coreItem.Set("key", foundItem.Get("key"));
                        if (!String.IsNullOrEmpty(((String)foundItem.Get("id")).Trim()))
                            coreItem.Set("id", foundItem.Get("id"));
                        if (!String.IsNullOrEmpty(((String)foundItem.Get("clientKey")).Trim()))
                            coreItem.Set("clientKey", foundItem.Get("clientKey"));
                        if (!String.IsNullOrEmpty(((String)foundItem.Get("creationDate")).Trim()))
                            coreItem.Set("creationDate", foundItem.Get("creationDate"));
                        // Errors and comment listings from the service copy are used only when the
                        // client's item has none of its own.
                        if (!coreItem.Get("errors").HasValues)
                            coreItem.Set("errors", foundItem.Get("errors"));
                        if (coreItem.Get("commentListing") != null)
                            if (!coreItem.Get("commentListing").HasValues)
                                coreItem.Set("commentListing", foundItem.Get("commentListing"));

                        SyncStatus.LogEvent("Object Retrieved, sync'ing to " + CoreName);

                        journal.RepoItem = coreItem;
                        // The service answers with the item key on success; an empty answer or one
                        // starting with "ERROR" in any letter case is treated as a failure and
                        // retried.
                        var Journalkey = Core.SendJournal(journal);

                        if (String.IsNullOrEmpty(Journalkey))
                        {
                            ProcessCoreJournalError(journal, new Exception("FAILED - Unknown reason " + CoreName + " did not return a Key;"));
                        }
                        else if (Journalkey.ToUpper().StartsWith("ERROR"))
                        {
                            ProcessCoreJournalError(journal, new Exception(Journalkey));
                        }
                        else
                        {
                            journal.CoreKey = Journalkey;
                            SyncStatus.LogEvent("Completed - " + journal.RepoName + " CORE item: " + Journalkey + " is synced with " + journal.From + " itemId: " + clientItemId + ";");
                            // Only after a confirmed key is the journal fanned out to the other
                            // clients, so they receive the service version of the item.
                            JournalManager.DistributJournalToOtherClients(journal);
                            JournalManager.ArchiveJournal(journal);
                            // The item is read back from the service so the client can record what
                            // was actually stored.
                            foundItem = Core.Get(journal.RepoName, Journalkey);
                            client.AfterUpdateToCoreItemJournal(journal.RepoName, Journalkey, foundItem);
                            client.ArchieveJournal(journal.JournalRecordKey);
                        }
                    }
                    catch (CoreOfflineException x)
                    {
                        // An outage resets the attempt count, because failures caused by downtime
                        // should not use up the three retries; a service outage also ends this
                        // loop.
                        journal.SyncAttempts = 0;
                        NotifyOffline(CoreName, x);
                        break;
                    }
                    catch (ClientOfflineException x)
                    {
                        journal.SyncAttempts = 0;
                        NotifyOffline(journal.From, x, ClientSynchronizers[journal.From]);
                    }
                    catch (Exception x)
                    {
                        // The client is asked to inform its personnel before the shared error
                        // handling counts the attempt.
                        client.InformPersonal(SyncInfo);
                        ProcessCoreJournalError(journal, x);
                    }
                }
            }
            finally
            {
                SyncStatus.EndBranch("Process Core Journals " + CoreName);
            }
        }

        /// <summary>
        /// Runs pending runners for each online client, then pushes each client's queued journals
        /// to it in parallel, one task per client.
        /// </summary>
        internal void ProcessClientJournals() //this pushes changes from the Service to the clients
        {
            SyncStatus.BeginBranch("Process Client Journals From " + CoreName);
            if (!this.Settings.EnabledSteps.DoProcessJournalsFromCoreToClients)
                return;
            try
            {
                List<Task> tasks = new List<Task>();
                foreach (KeyValuePair<String, IClientSynchronizer> kvp in ClientSynchronizers)
                {
                    var clientName = kvp.Key;
                    var cSync = kvp.Value;
                    // Offline clients are skipped completely, so both their runners and their
                    // journals wait for a later pass.
                    if (!IsClientOnLine(clientName, cSync))
                        continue;
                    List<RunnerInfo> runners = JournalManager.GetMethodRunners(clientName);

                    foreach (RunnerInfo runner in runners)
                    {
                        SyncStatus.LogEvent("[" + clientName + "] Processing RUNNER! " + runner.MethodName + " ");
                        // A runner whose ClientName differs from the queue it came from is
                        // archived before it is run.
                        if (runner.ClientName != clientName)
                            JournalManager.ArchiveRunner(runner);
                        // RunMethod only starts a task for the runner and returns, so the journals
                        // for this client may be processed while the runner is still running.
                        RunMethod(cSync, runner);
                        JournalManager.ArchiveRunner(runner);
                    }

                    // clientName and cSync are declared inside the loop, so each task captures its
                    // own pair rather than the last one.
                    tasks.Add(Task.Run(() => ProcessClientJournals(clientName, cSync)));
                }
                Task.WaitAll(tasks.ToArray());
            }
            finally
            {
                SyncStatus.EndBranch("Process Client Journals");
            }
        }

        /// <summary>
        /// Works through one client's queue until it is empty: delete journals remove the client
        /// item, other journals add or update it.
        /// </summary>
        private void ProcessClientJournals(String clientName, IClientSynchronizer sync)
        {
            SyncStatus.CurrentSyncInfo = null;
            // Earlier skipped journals are requeued first so they get another try this pass.
            JournalManager.ReprocessSkippedJournals(clientName);
            while (true)
            {
                JournalRecord journal = JournalManager.GetNextJournal(clientName);
                if (journal == null)
                    return;
                try
                {
                    // The CrudAction comparison ignores case, so "Delete" and "DELETE" are handled
                    // the same.
                    if (String.Equals(journal.CrudAction, "delete", StringComparison.OrdinalIgnoreCase))
                    {
                        ProcessDeleteActionJournal(clientName, sync, journal);
                        JournalManager.ArchiveJournal(journal);
                        continue;
                    }
                    //Process News Journals
                    if (ProcessClientJournal(clientName, sync, journal))
                        JournalManager.ArchiveJournal(journal);
                }
                catch (CoreOfflineException cx)
                {
                    // Either side going offline ends this client's loop for the pass; the current
                    // journal is neither skipped nor archived here.
                    SyncStatus.LogEvent(CoreName + " is offline, cannot sync any journals!");
                    NotifyOffline(CoreName, cx, sync);
                    return;
                }
                catch (ClientOfflineException cx)
                {
                    SyncStatus.LogEvent("CLIENT " + clientName + " is offline, cannot sync any journals!");
                    NotifyOffline(clientName, cx, sync);
                    return;
                }
                catch (Exception x)
                {
                    // Other failures go through the retry counter, which skips the journal or,
                    // after three attempts, marks it as an error and notifies people.
                    ProcessClientJournalError(journal, x, clientName, sync);
                }
            }
        }

        /// <summary>
        /// Runs a queued runner on a client in a background task; success archives it, failure
        /// writes the error into Results, archives it and posts the details to Slack.
        /// </summary>
        private void RunMethod(IClientSynchronizer clientSync, RunnerInfo runner)
        {
            Func<IClientSynchronizer, RunnerInfo, Boolean> action = (sync, runInfo) =>
            {
                try
                {
                    sync.RunMethod(runInfo);
                    JournalManager.ArchiveRunner(runInfo);
                    return true;
                }
                catch (Exception ex)
                {
                    runInfo.Results = "ERROR! " + ex.ToString();
                    JournalManager.ArchiveRunner(runInfo);
                    StatusLogger.AddToSlack(runner.ClientName + " -Error trying to Run the Method!  The Runner \"" + runInfo.MethodName + "\": \n" + ex.ToString());
                    return false;
                }
            };
            // The task is started and not awaited, so its outcome only shows up through the
            // archive, Results and Slack.
            Task.Run<Boolean>(() => { return action(clientSync, runner); });
        }

        /// <summary>
        /// Removes the item from the client when the journal holds a key for that client; without
        /// one there is nothing to delete and the journal still counts as handled.
        /// </summary>
        private Boolean ProcessDeleteActionJournal(String clientName, IClientSynchronizer client, JournalRecord journal)
        {
            String taskName = journal.Title ?? "";
            SyncStatus.LogEvent("Journal asking to Delete an Item: " + taskName);
            journal.To = clientName;
            var itemId = journal.GetKey(clientName);
            if (!String.IsNullOrEmpty(itemId))
                client.DeleteItem(journal.RepoName, itemId);
            return true;
        }

        /// <summary>
        /// Pushes one service item to a client: adds it when the client has no key yet, otherwise
        /// updates it, and records any new client key back on the service.
        /// </summary>
        private Boolean ProcessClientJournal(String clientName, IClientSynchronizer client, JournalRecord journal)
        {
            SyncStatus.LogEvent("[" + clientName + "] Processing " + journal.Title + ".");
            SyncInfo = new SynchronizeProcessInfo(journal);
            SyncInfo.FromKey = journal.CoreKey;
            SyncInfo.From = journal.From;
            SyncInfo.FromRepo = journal.RepoName;
            SyncInfo.To = clientName;
            SyncInfo.StepName = "ProcessClientJournal";
            SyncInfo.RequestObject = journal;
            client.SetCurrentSyncInformation(SyncInfo);
            JObject coreItemJson;
             
            // The item carried in the journal is used first; otherwise it is read from the service
            // by key.
            if (journal.RepoItem != null) 
            {
                coreItemJson = journal.RepoItem;
            }
            else
            {
                coreItemJson = Core.Get(journal.RepoName, journal.CoreKey);
                // A missing service item is logged as an error but returns true, so the caller
                // archives the journal instead of retrying it.
                if(coreItemJson == null)
                {
                    var message = "[" + clientName + "] ERROR! The Core item [" + journal.RepoName + "]." + journal.CoreKey + " does NOT exist!";
                    SyncInfo.LogError(message, null);
                    SyncStatus.LogError(message);
                    return true;
                }
            }

            BaseRepositoryItem coreItem = coreItemJson.ToObject<BaseRepositoryItem>();
            var clientBound = coreItemJson.ToString();
            journal.To = clientName;
            // An empty client key for this client name means the client has never seen the item,
            // which selects the add path below.
            var clientKey = coreItem.GetClientKey(clientName);
            var response = new KeyResponse();
            if (string.IsNullOrEmpty(clientKey))
            {
                var str = "[" + clientName + "] Adding record from " + journal.RepoName + "." + journal.CoreKey + ";";
                SyncStatus.LogEvent(str);
                response = client.AddNewItem(journal.RepoName, clientBound);
            }
            else
            {
                SyncInfo.ClientKey = clientKey;
                var str = "[" + clientName + "] Updating record from " + journal.RepoName + "." + journal.CoreKey + " for " + clientName + "." + clientKey + ";";
                SyncStatus.LogEvent(str);
                response = client.UpdateItem(journal.RepoName, clientKey, clientBound);
            }

            // Only a response that is not complete and carries an error message becomes an
            // exception; incomplete with no message is treated as done.
            if (!response.Compete && !string.IsNullOrEmpty(response.ErrorMessage))
                throw new Exception(response.ErrorMessage);

            String newClientKey = response.UniqueId;
            SyncInfo.ClientKey = newClientKey;
            // A new, non-empty key differing from the known one is saved to the service so the
            // next update goes to the same client record.
            if (newClientKey != clientKey && !String.IsNullOrEmpty(newClientKey))
            {
                RepositoryItemKeyInfo info = new RepositoryItemKeyInfo()
                {
                    ClientKey = newClientKey,
                    ClientName = clientName,
                    RepoName = journal.RepoName,
                    Key = journal.CoreKey
                };
                SyncStatus.LogEvent("[" + clientName + "] Returned \"" + newClientKey + "\" for the client key - Syncing with " + journal.CoreKey);
                Core.UpsertClientKey(info);
                SyncStatus.LogEvent("[" + clientName + "] Completed - " + info.RepoName + " item: " + info.Key + " is synced with " + info.ClientName + " itemId: " + info.ClientKey + ";");
                SyncInfo.ToKey = info.ClientKey;
            }
            else if (newClientKey == clientKey)
            {
                SyncStatus.LogEvent("[" + clientName + "] Completed, the key " + journal.CoreKey + " has updated " + newClientKey + ";");
            }
            else
            {
                SyncStatus.LogEvent("[" + clientName + "] Completed, no client key returned;");
            }
            return true;
        }

        internal void ResetCoreLogin()
        {
            Core.ResetLogin();
        }

        /// <summary>
        /// Pulls one client's key out of a LimsKey value made of "*"-separated "&lt;name|key&gt;"
        /// parts, matching the name without regard to case; for client "A" and
        /// "&lt;A|123&gt;*&lt;B|456&gt;", the part "&lt;A|123&gt;" gives "123&gt;" after the split
        /// and "123" after removing "&gt;".
        /// </summary>
        private String GetClientKeyFromJObject(JObject item, String clientName)
        {
            String KeyName = ("<" + clientName + "|").ToLower();
            String key = item["LimsKey"]?.ToString();
            // A missing or empty LimsKey gives an empty string, the same as no entry for this
            // client.
            if (String.IsNullOrEmpty(key))
                return "";
            if (key.ToLower().Contains(KeyName))
            {
                String[] parts = key.Split('*');
                var ClientKey = parts.FirstOrDefault(x => x.StartsWith(KeyName, StringComparison.OrdinalIgnoreCase)).Split('|')[1].Replace(">", "");
                return ClientKey;
            }
            return "";
        }

        /// <summary>
        /// Counts a failed attempt to push a journal to the service; a connection failure only
        /// skips it, and the third failure moves it to errors and emails support.
        /// </summary>
        internal void ProcessCoreJournalError(JournalRecord journal, Exception exc)
        {
            var ex = HandleException(exc);
            // When the innermost error is a connection refusal the journal is skipped without
            // counting an attempt.
            if (ex is CoreOfflineException)
            {
                NotifyOffline(CoreName, ex);
                JournalManager.SkipJournal(journal);
                return;
            }
            journal.SyncAttempts += 1;
            journal.LastError = ex.ToString();
            // The attempt count and last error are written to the journal file before it is
            // skipped or errored, so the count survives between passes.
            FileStorage.DumpToFile(journal.JournalFilePath, journal);
            // With a count starting at 0, the first and second failures skip the journal and the
            // third marks it as an error.
            if (journal.SyncAttempts >= 3)
            {
                // Values already set on SyncInfo, for example by the client, are kept; only empty
                // ones are filled from the exception.
                if (String.IsNullOrEmpty(SyncInfo.Stack))
                    SyncInfo.Stack = ex.StackTrace;
                if (String.IsNullOrEmpty(SyncInfo.Subject))
                    SyncInfo.Subject = "Error Synchronizing to " + CoreName + " - " + SyncInfo.FromRepo + "." + SyncInfo.FromKey;
                if (String.IsNullOrEmpty(SyncInfo.Message))
                    SyncInfo.Message = ex.Message;
                List<String> errors = new List<String>();
                errors.Add("There was an Error Synchronizing to " + journal.To + ".  Please contact the proper personal to get this error rectified.");
                errors.Add("From: " + SyncInfo.From);
                errors.Add("To: " + SyncInfo.To);
                errors.Add("Item: " + SyncInfo.FromRepo + "." + SyncInfo.FromKey);
                errors.Add("Subject: " + SyncInfo.Subject);
                errors.Add("Error: " + SyncInfo.Message);
                JournalManager.ErrorJournal(journal);
                // The log gets the summary without the stack, which is added only to the email and
                // the .ERRORINFO file saved beside the journal.
                SyncStatus.LogError(String.Join("\n", errors.ToArray()));
                errors.Add("STACK: ");
                errors.Add(SyncInfo.Stack);
                var syncInfoFile = Path.ChangeExtension(journal.JournalFilePath, ".ERRORINFO");
                FileStorage.DumpToFile(syncInfoFile, SyncInfo);
                SendErrorToSupport(SyncInfo.Subject, errors);
            }
            else
                JournalManager.SkipJournal(journal);
        }

        /// <summary>
        /// Counts a failed attempt to push a journal to a client; if the client is down the count
        /// resets and the journal is skipped, otherwise the third failure errors it and notifies
        /// lab personnel and support.
        /// </summary>
        internal void ProcessClientJournalError(JournalRecord journal, Exception ex, String name, IClientSynchronizer sync)
        {
            // Calling IsClientOnLine here also sends or throttles the offline notice for this
            // client.
            if (!IsClientOnLine(name, sync))
            {
                journal.SyncAttempts = 0;
                journal.LastError = "Client OFFLINE";
                FileStorage.DumpToFile(journal.JournalFilePath, journal);
                JournalManager.SkipJournal(journal);
                return;
            }
            journal.SyncAttempts += 1;
            journal.LastError = ex.ToString();
            FileStorage.DumpToFile(journal.JournalFilePath, journal);
            if (journal.SyncAttempts >= 3)
            {
                if (String.IsNullOrEmpty(SyncInfo.Stack))
                    SyncInfo.Stack = ex.StackTrace;
                if (String.IsNullOrEmpty(SyncInfo.Subject))
                    SyncInfo.Subject = "Error Synchronizing to " + SyncInfo.To + " - " + SyncInfo.FromRepo + "." + SyncInfo.FromKey;
                if (String.IsNullOrEmpty(SyncInfo.Message))
                    SyncInfo.Message = ex.Message;
                List<String> errors = new List<String>();
                errors.Add("There was an Error Synchronizing to " + journal.To + ".  Please contact the proper personal to get this error rectified.");
                errors.Add("Subject: " + SyncInfo.Subject);
                errors.Add("Error: " + SyncInfo.Message);
                errors.Add("To: " + SyncInfo.To);
                errors.Add("From: " + SyncInfo.From);
                errors.Add("Item: " + SyncInfo.FromRepo + "." + SyncInfo.FromKey);
                JournalManager.ErrorJournal(journal);
                SyncStatus.LogError(String.Join("\n", errors.ToArray()));
                // A failure to reach lab personnel is only logged, so the support email below is
                // still sent.
                try
                {
                    SyncStatus.LogEvent("Sending to Lab Personal!");
                    sync.InformPersonal(SyncInfo);
                    SyncStatus.LogEvent("Done sending to Lab Personal!");
                }
                catch
                {
                    SyncStatus.LogEvent("There was an error sending to lab Personal.");
                }
                errors.Add("STACK: ");
                errors.Add(SyncInfo.Stack);
                // The flag set to false sends this report only to the general error address, not
                // to the client's support address.
                SendErrorToSupport(SyncInfo.Subject, errors, sync, false);
                var syncInfoFile = Path.ChangeExtension(journal.JournalFilePath, ".ERRORINFO");
                FileStorage.DumpToFile(syncInfoFile, SyncInfo);
            }
            else
                JournalManager.SkipJournal(journal);
        }

        //SEND ERROR NOTIFICATIONS
        internal void SendErrorToSupport(String subject, List<String> messages, IClientSynchronizer client = null, Boolean sendToClientSupport = true)
        {
            EmailSendRequest request = new EmailSendRequest();
            request.Template = "FromLimsConnectSupportEmail.txt";
            request.Subject = subject;
            Dictionary<String, Object> parameters = new Dictionary<string, object>();
            parameters.Add("message", String.Join("\n", messages.ToArray()));
            request.Parameters = parameters;
            if (client != null && sendToClientSupport)
            {
                request.ToEmail = client.SupportEmailAddress;
                Core.SendEmail(request);
            }
            // The same request object is reused, so the second send goes to the error address with
            // the same subject and body.
            request.ToEmail = Settings.ErrorEmail;
            Core.SendEmail(request);
        }

        /// <summary>
        /// Looks up the client by name; an unknown name throws KeyNotFoundException.
        /// </summary>
        internal void SendErrorToSupport(String subject, List<String> messages, String clientName, Boolean sendToClientSupport = true)
        {
            var client = ClientSynchronizers[clientName];
            SendErrorToSupport(subject, messages, client, sendToClientSupport);
        }

        /// <summary>
        /// Formats an exception into a standard support message, posts it to Slack and then emails
        /// it.
        /// </summary>
        internal void SendErrorToSupport(String subject, Exception ex, IClientSynchronizer client = null, Boolean sendToClientSupport = true)
        {
            List<String> messages = new List<String>();
            messages.Add("There was an Error reported by LimsConnect!  Please contact the proper personal to get this error rectified.");
            messages.Add("");
            messages.Add("Subject: " + subject);
            messages.Add("ERROR: " + ex.Message);
            messages.Add("STACK: " + ex.StackTrace);
            StatusLogger.AddToSlack(String.Join("\n", messages.ToArray()));
            SendErrorToSupport(subject, messages, client, sendToClientSupport);
        }

        #region Offline Items
        /// <summary>
        /// Records an outage and emails support, at most once per 30 minutes for each name; repeat
        /// calls inside that window are only logged.
        /// </summary>
        private void NotifyOffline(String name, Exception ex, IClientSynchronizer sync = null)
        {
            var system = NotifiedSystems.FirstOrDefault(x => x.Name == name);
            String message = String.Empty;
            if (system != null)
            {
                // The reported minutes come from when the outage was first recorded, not from the
                // last notice.
                Int32 mins = Convert.ToInt32(DateTime.Now.Subtract(system.StartedStamp).TotalMinutes);
                // If the last notice was at 10:00, the next allowed time is 10:30; a call at 10:15
                // only logs, while a call at 10:31 emails again and moves the next time to 11:01.
                if (system.NextNotifyStamp > DateTime.Now)
                {
                    message = String.Format("[{0}] is still OFFLINE! Been offline for {1} minutes. Support Personal has already been notified!", name, mins);
                    SyncStatus.LogEvent(message);
                    return;
                }
                else
                    message = String.Format("[{0}] is still OFFLINE! Been offline for {1} minutes. \n \n Error: \n {2} ", name, mins, ex.Message);
            }
            else
            {
                // A first outage creates the tracking entry; OffLineSystems.Add builds the record
                // for this name and the list keeps it until ResetOffline removes it.
                system = OffLineSystems.Add(name);
                NotifiedSystems.Add(system);
                message = name + " is OFFLINE! \n Error: " + ex.Message;
            }
            system.NextNotifyStamp = DateTime.Now.AddMinutes(30);
            SyncStatus.LogError(message);
            List<String> input = new List<String>() { message };
            SendErrorToSupport(name + ": OFFLINE!", input, sync);
        }

        /// <summary>
        /// Does nothing unless the name is being tracked as offline; otherwise logs how long it was
        /// down, emails a back-online notice and stops tracking it.
        /// </summary>
        internal void ResetOffline(String name, IClientSynchronizer sync = null)
        {
            var system = NotifiedSystems.FirstOrDefault(x => x.Name == name);
            if (system == null)
                return;
            Int32 mins = Convert.ToInt32(DateTime.Now.Subtract(system.StartedStamp).TotalMinutes);
            String message = String.Format("{0} is now responding to calls.  It was offline for a total of {1} minutes!", name, mins);
            SyncStatus.LogEvent(message, true);
            List<String> input = new List<String>() { message };
            SendErrorToSupport(name + ": back ONLINE!", input, sync);
            NotifiedSystems.Remove(system);
        }

        /// <summary>
        /// Checks a client and updates offline tracking either way: a bad response or any exception
        /// records an outage, a good response clears one.
        /// </summary>
        private Boolean IsClientOnLine(String clientName, IClientSynchronizer sync)
        {
            try
            {
                var response = sync.IsOnline;
                // A bad response is wrapped in ClientOfflineException so the notice carries the
                // client's own message.
                var result = response.IsGood; //is Online should give me a result every time, even if the web request fails.
                if (!result)
                    NotifyOffline(clientName, new ClientOfflineException(response.Message), sync);
                else
                    ResetOffline(clientName, sync);
                return result;
            }
            catch (Exception ex)
            {
                NotifyOffline(clientName, ex, sync);
                return false;
            }
        }

        /// <summary>
        /// Checks the service and updates offline tracking; ResetOffline runs whenever the call
        /// returns without throwing, whatever value it returns.
        /// </summary>
        internal Boolean IsCoreOnline()
        {
            try
            {
                var result = Core.IsOnline(true);
                ResetOffline(CoreName);
                return result;
            }
            catch (CoreOfflineException x)
            {
                NotifyOffline(CoreName, x);
                return false;
            }
            catch (AccessViolationException x)
            {
                NotifyOffline(CoreName, x);
                return false;
            }
            catch (Exception x)
            {
                Exception ex = HandleException(x);
                if (ex is CoreOfflineException)
                {
                    NotifyOffline(CoreName, ex);
                    return false;
                }
                else
                    throw ex;
            }
        }

        /// <summary>
        /// Follows inner exceptions to the innermost one and turns a "no connection could be made"
        /// message into CoreOfflineException so callers can treat it as an outage.
        /// </summary>
        internal Exception HandleException(Exception ex)
        {
            Exception bex = ex.GetBaseException();
            // GetBaseException already follows InnerException, so this loop normally runs zero
            // times and only continues if a base exception still has an inner one.
            while (bex.InnerException != null)
            {
                bex = bex.InnerException.GetBaseException();
            }
            // The check ignores case and only matches at the start of the message.
            if (bex.Message.ToLower().StartsWith("no connection could be made"))
                return new CoreOfflineException(bex.Message, bex);
            else
                return bex;
        }
        #endregion

        /// <summary>
        /// Looks up display names for a fixed comma-separated list of ICD codes, one equals-query
        /// per code against StaticDataIcdCode, collecting them in a local list.
        /// </summary>
        internal void TestIcdLookup()
        {
            List<String> icds = new List<String>();
            var codeField = "Z71.51,Z71.0,F11";
            if (!String.IsNullOrEmpty(codeField))
            {
                var parts = codeField.Split(',');
                foreach (String eachCode in parts)
                {
                    String code = eachCode.Trim();
                    QueryFieldFilterInfo equalsFilter = QueryFieldFilterInfo.EqualsValue("Code", code);
                    var codes = Core.Query("StaticDataIcdCode", new List<QueryFieldFilterInfo>() { equalsFilter });
                    // Only the first match for each code is used; a null Data skips the code,
                    // though an empty list makes First throw.
                    var record = codes.Data?.First();
                    if (record != null)
                    {
                        var display = (String)JObject.FromObject(record)["display"];
                        icds.Add(display);
                    }
                }
            }
        }

        /// <summary>
        /// Reports every client's state as text without touching offline tracking or sending any
        /// notices, unlike IsClientOnLine.
        /// </summary>
        internal List<String> CheckClientsAreOnline()
        {
            List<String> results = new List<String>();
            foreach (KeyValuePair<String, IClientSynchronizer> kvp in ClientSynchronizers)
            {
                var name = kvp.Key;
                var sync = kvp.Value;
                try
                {
                    var response = sync.IsOnline;
                    if (response.IsGood)
                        results.Add(name + " is Online.");
                    else
                        results.Add(name + " is OFFLINE: " + response.Message);
                }
                catch (Exception ex)
                {
                    results.Add(name + " is OFFLINE: " + ex.Message);
                }
            }
            return results;
        }

        /// <summary>
        /// Counts the journals stored in the service's queue through
        /// JournalManager.GetStoredJournals.
        /// </summary>
        internal Int32 HowManyPendingJournalForCore()
        {
            var journals = JournalManager.GetStoredJournals(Core.ServiceCode, 0);
            return journals.Count;
        }

        /// <summary>
        /// Gives one "name: count" line for each loaded client's stored journal queue.
        /// </summary>
        internal List<String> HowManyPendingJournalsForClients()
        {
            List<String> results = new List<string>();
            foreach (KeyValuePair<String, IClientSynchronizer> kvp in ClientSynchronizers)
            {
                var name = kvp.Key;

                List<JournalRecord> Journals = JournalManager.GetStoredJournals(name, 0);
                results.Add(String.Format("{0}: {1}", name, Journals.Count));

            }
            return results;
        }

        /// <summary>
        /// Copies every record of the "Test" repository that has a client key from this service
        /// into a second connection, reading 300 records a page.
        /// </summary>
        public void ConvertToOldCore()
        {
            var oldCore = new CoreConnectionV8("http://127.0.0.1.xip.io:5000", "sample_admin", "PASSWORD_PLACEHOLDER", false, false);
            var repo = "Test";
            QueryFilterInfo query = new QueryFilterInfo();
            query.NumberPerPage = 300;
            query.PageNumber = 1;
            query.UseFacilityAccess = false;
            query.UseHotDate = false;
            query.ResourceName = repo;
            while (true)
            {
                QueryResult result = Core.Query(query);
                var records = result.Data;
                foreach (JObject item in records)
                {
                    String clientKey = (String)item["clientKey"];
                    if (!String.IsNullOrEmpty(clientKey))
                    {
                        oldCore.Upsert<JObject>(repo, item, false);
                    }
                }

                // A page shorter than 300 is the last one; an exact multiple of 300 ends with one
                // extra request that returns an empty page.
                if (records.Count() < query.NumberPerPage)
                    return;
                query.PageNumber++;
            }
        }


        /// <summary>
        /// Asks every loaded client to run its "CreateQueueTable" method, one after another on the
        /// calling thread; an exception from any client stops the loop.
        /// </summary>
        public void CreateQueueTable()
        {
            foreach (KeyValuePair<String, IClientSynchronizer> kvp in ClientSynchronizers)
            {
                var sync = kvp.Value;
                sync.RunMethod(new RunnerInfo() { MethodName = "CreateQueueTable" });
            }
        }
    }
}
