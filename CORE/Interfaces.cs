/*
 * Declares the contract between the synchronizer and each client plug-in. Setup takes the
 * plug-in's name, settings and core connection. The other members cover journals (listed, marked
 * processing and archived by key), items added, updated or deleted by repository name and client
 * key, the current sync information, methods run by name, and archive clean-up.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using CORE.RequestAndResponses;
using CORE.Synchronizing;

namespace CORE.Interfaces
{
    public interface IClientSynchronizer
    {
        String SupportEmailAddress { get; }
        MessageResponse IsOnline { get; }
        void Setup(String name, SynchronizerSettings settings, CoreConnectionV8 core);
        List<JournalIndex> GetNextJournals();
        void ProcessingJournal(String journalKey);
        void ArchieveJournal(String journalKey);
        JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem);
        void AfterUpdateToCoreItemJournal(String repoName, String key, JObject coreItem);
        KeyResponse AddNewItem(String repoName, String json);
        KeyResponse UpdateItem(String repoName, String clientKey, String json);
        void DeleteItem(String repoName, String clientKey);
        void SetCurrentSyncInformation(SynchronizeProcessInfo info);
        void InformPersonal(SynchronizeProcessInfo info);
        void RunMethod(RunnerInfo runner);
        void CleanUpArchives();
    }
}
