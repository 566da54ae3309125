// Stand-in for the CORE web service (CoreConnectionV8): no CORE service can be had here, so this class keeps
// the service's data as JSON files in a folder per location, <program folder>/CoreService/<location>.
// Items are <Repo>/<key>.json; pending journals Journals/<key>.json and runners Runners/<key>.json, dropped
// there by whoever plays the service's users; archived ones go to Archive/; e-mails are queued in Emails/
// and moved to Emails/Sent/ by ProcessNotifications. Nothing goes over a network and nobody signs in.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Support;
using CORE.Synchronizing;

namespace CORE
{
    public class CoreConnectionV8
    {
        private static readonly Object StoreLock = new Object();
        private StatusLogger _logger;

        public CoreConnectionV8()
        {
        }

        public CoreConnectionV8(String location, String user, String pass, Boolean isTest, Boolean useProxy)
        {
            Setup(location, user, pass, isTest, useProxy);
        }

        public String ServiceCode { get; private set; }

        private String Folder { get; set; }

        public void Setup(String location, String user, String pass, Boolean isTest, Boolean useProxy)
        {
            ServiceCode = Regex.Replace(location, @"[^A-Za-z0-9.\-]", "_");
            Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoreService", ServiceCode);
            Directory.CreateDirectory(Folder);
        }

        public Boolean IsOnline(Boolean checkNow)
        {
            if (!Directory.Exists(Folder))
                throw new CoreOfflineException("No connection could be made: " + Folder + " is missing.");
            return true;
        }

        public void ResetLogin()
        {
        }

        public void SetLogger(StatusLogger logger)
        {
            _logger = logger;
        }

        public List<JournalRecord> GetServiceJournals(Int32 count)
        {
            return PendingFiles("Journals", count).Select(file =>
            {
                JournalRecord journal = FileStorage.LoadFromFile<JournalRecord>(file);
                journal.JournalRecordKey = Path.GetFileNameWithoutExtension(file);
                return journal;
            }).ToList();
        }

        public List<RunnerInfo> GetServiceRunners(Int32 count)
        {
            return PendingFiles("Runners", count).Select(file =>
            {
                RunnerInfo runner = FileStorage.LoadFromFile<RunnerInfo>(file);
                runner.FromKey = Path.GetFileNameWithoutExtension(file);
                return runner;
            }).ToList();
        }

        public Boolean ArchiveJournal(String key)
        {
            foreach (String folder in new String[] { "Journals", "Runners" })
            {
                String file = Path.Combine(Folder, folder, key + ".json");
                if (File.Exists(file))
                {
                    Directory.CreateDirectory(Path.Combine(Folder, "Archive"));
                    File.Move(file, Path.Combine(Folder, "Archive", key + ".json"), true);
                    return true;
                }
            }
            return false;
        }

        public JObject Get(String repoName, String key)
        {
            String file = ItemPath(repoName, key);
            if (String.IsNullOrEmpty(key) || !File.Exists(file))
                return null;
            return JObject.Parse(File.ReadAllText(file));
        }

        public T Get<T>(String repoName, String key)
        {
            JObject item = Get(repoName, key);
            return item == null ? default(T) : item.ToObject<T>();
        }

        // stores the item over what is stored under its key; a new item gets a key, id and creationDate
        public T Upsert<T>(String repoName, T item, Boolean isTest)
        {
            JObject json = JObject.FromObject(item);
            lock (StoreLock)
            {
                String key = (String)json["key"];
                if (String.IsNullOrEmpty(key))
                {
                    key = Guid.NewGuid().ToString("N");
                    json["key"] = key;
                    json["id"] = key;
                    json["creationDate"] = DateTime.Now;
                }
                JObject stored = Get(repoName, key) ?? new JObject();
                stored.Merge(json, new JsonMergeSettings() { MergeArrayHandling = MergeArrayHandling.Replace });
                FileStorage.DumpToFile(ItemPath(repoName, key), stored);
                _logger?.LogEvent("CORE stored " + repoName + "/" + key);
                return stored.ToObject<T>();
            }
        }

        public JObject GetOrNewByClientKey(String repoName, String clientName, String clientKey)
        {
            foreach (JObject item in Items(repoName))
            {
                if (item.ToObject<BaseRepositoryItem>().GetClientKey(clientName) == clientKey)
                    return item;
            }
            BaseRepositoryItem newItem = new BaseRepositoryItem();
            newItem.UpsertClientKey(clientName, clientKey);
            return JObject.FromObject(newItem);
        }

        public String SendJournal(JournalRecord journal)
        {
            try
            {
                return (String)Upsert(journal.RepoName, journal.RepoItem, false)["key"];
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }

        public void UpsertClientKey(RepositoryItemKeyInfo info)
        {
            lock (StoreLock)
            {
                BaseRepositoryItem item = Get<BaseRepositoryItem>(info.RepoName, info.Key);
                item.UpsertClientKey(info.ClientName, info.ClientKey);
                Upsert(info.RepoName, new JObject(new JProperty("key", info.Key), new JProperty("clientKey", item.ClientKey)), false);
            }
        }

        public QueryResult Query(String repoName, List<QueryFieldFilterInfo> filters)
        {
            List<JObject> found = Items(repoName).Where(item => filters.All(f => (String)item[f.FieldName] == f.Value)).ToList();
            return new QueryResult() { Data = found.Count > 0 ? found : null };
        }

        public QueryResult Query(QueryFilterInfo query)
        {
            List<JObject> page = Items(query.ResourceName).Skip((query.PageNumber - 1) * query.NumberPerPage).Take(query.NumberPerPage).ToList();
            return new QueryResult() { Data = page };
        }

        public void SendEmail(EmailSendRequest request)
        {
            String file = Path.Combine(Folder, "Emails", DateTime.Now.Ticks + "_" + Guid.NewGuid().ToString("N") + ".json");
            FileStorage.DumpToFile(file, request);
            _logger?.LogEvent("CORE queued an e-mail to " + request.ToEmail + ": " + request.Subject);
        }

        public void ProcessNotifications()
        {
            String sent = Path.Combine(Folder, "Emails", "Sent");
            Directory.CreateDirectory(sent);
            foreach (String file in Directory.GetFiles(Path.Combine(Folder, "Emails"), "*.json"))
                File.Move(file, Path.Combine(sent, Path.GetFileName(file)), true);
        }

        public void TellCoreToCleanUp()
        {
            String archive = Path.Combine(Folder, "Archive");
            if (Directory.Exists(archive))
                Directory.Delete(archive, true);
        }

        private String ItemPath(String repoName, String key)
        {
            return Path.Combine(Folder, repoName, key + ".json");
        }

        private IEnumerable<JObject> Items(String repoName)
        {
            String folder = Path.Combine(Folder, repoName);
            if (!Directory.Exists(folder))
                return new List<JObject>();
            return Directory.GetFiles(folder, "*.json").OrderBy(x => x).Select(x => JObject.Parse(File.ReadAllText(x))).ToList();
        }

        // the pending files of a folder, oldest first
        private List<String> PendingFiles(String folderName, Int32 count)
        {
            String folder = Path.Combine(Folder, folderName);
            if (!Directory.Exists(folder))
                return new List<String>();
            return Directory.GetFiles(folder, "*.json").OrderBy(x => File.GetLastWriteTime(x)).ThenBy(x => x).Take(count).ToList();
        }
    }
}
