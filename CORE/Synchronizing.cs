/*
 * Holds the data passed around a synchronizing run. The settings carry the steps the run may take,
 * and each SynchronizerInfo names a library to load. Journal entries name an action, an item and
 * its repository, and runner requests name a method to run. JournalRecord extends the journal
 * index with source, target, attempts, last error and the item itself, whose client key GetKey
 * reads. SynchronizeProcessInfo gathers one step's log and keeps only the first error's message
 * and stack.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using CORE.Repositories;

namespace CORE.Synchronizing
{
    public class SynchronizerSettings
    {
        public String CoreAPILocation { get; set; }
        public String CoreUser { get; set; }
        public String CorePass { get; set; }
        public Boolean UseProxy { get; set; }
        public Int32 SyncIntervalInMinutes { get; set; }
        public String JournalLocation { get; set; }
        public String ErrorEmail { get; set; }
        /// <summary>
        /// Starts as an empty list, so settings JSON without this member still gives a list to
        /// iterate.
        /// </summary>
        public List<SynchronizerInfo> Synchronizers { get; set; } = new List<SynchronizerInfo>();
        public SynchronizerInfo CoreConnector { get; set; }
        public SynchronizerSteps EnabledSteps { get; set; } = new SynchronizerSteps();
    }

    // a library to load: Namespace is the full name of the type to create from LibraryFile
    public class SynchronizerInfo
    {
        public String Name { get; set; }
        public String LibraryFile { get; set; }
        public String Namespace { get; set; }
    }

    public class SynchronizerSteps
    {
        /// <summary>
        /// Every step runs unless the settings turn it off.
        /// </summary>
        public Boolean DoGetJournalsFromCore { get; set; } = true;
        public Boolean DoGetJournalsFromClients { get; set; } = true;
        public Boolean DoProcessJournalsFromCoreToClients { get; set; } = true;
        public Boolean DoProcessJournalsFromClientsToCore { get; set; } = true;
        public Boolean DoCleanUp { get; set; } = true;
    }

    public class JournalIndex
    {
        public String CrudAction { get; set; }
        public String ItemKey { get; set; }
        public String ItemLocation { get; set; }
        public String JournalRecordKey { get; set; }
        public Int32 Priority { get; set; }
        public String RepoName { get; set; }
    }

    public class JournalRecord : JournalIndex
    {
        public String From { get; set; }
        public String To { get; set; }
        public String Title { get; set; }
        public String CoreKey { get; set; }
        public Int32 SyncAttempts { get; set; }
        public String LastError { get; set; }
        public String JournalFilePath { get; set; }
        public JObject RepoItem { get; set; }

        public String GetKey(String clientName)
        {
            // With no item the result is "", the same as for an item that holds no key for this
            // client.
            if (RepoItem == null)
                return "";
            // The item is converted anew on each call; its camel-case names match the base item's
            // JSON names.
            return RepoItem.ToObject<BaseRepositoryItem>().GetClientKey(clientName);
        }
    }

    public class RunnerInfo
    {
        public String MethodName { get; set; }
        public String ClientName { get; set; }
        public String FromKey { get; set; }
        public String Results { get; set; }
        public String RunnerFilePath { get; set; }
    }

    public class SynchronizeProcessInfo
    {
        public SynchronizeProcessInfo(JournalRecord journal)
        {
            // The journal is kept as an Object, so readers must cast it back to JournalRecord.
            RequestObject = journal;
        }

        public String From { get; set; }
        public String To { get; set; }
        public String FromKey { get; set; }
        public String ToKey { get; set; }
        public String ClientKey { get; set; }
        public String FromRepo { get; set; }
        public String ToRepo { get; set; }
        public String StepName { get; set; }
        public String Subject { get; set; }
        public String Message { get; set; }
        public String Stack { get; set; }
        public List<String> Log { get; set; } = new List<String>();
        public Object RequestObject { get; set; }

        /// <summary>
        /// Every error goes into Log, but Message and Stack keep the first ones; a later call only
        /// adds to Log. A call with a null exception leaves Stack empty, so a later call with an
        /// exception can still fill it.
        /// </summary>
        public void LogError(String message, Exception ex)
        {
            Log.Add("ERROR: " + message);
            if (String.IsNullOrEmpty(Message))
                Message = message;
            if (ex != null && String.IsNullOrEmpty(Stack))
                Stack = ex.ToString();
        }
    }
}
