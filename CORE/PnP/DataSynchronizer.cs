/*
 * Forms the base class of a client plug-in. Setup keeps the name, settings and core connection,
 * and the journal, archive, notice, clean-up and online calls pass straight to the IClientAccess
 * that the subclass supplies. An incoming item arrives as JSON text and is handed on twice, once
 * whole and once with its empty values stripped. The access's MessageResponse is then turned into
 * a KeyResponse. RunMethod calls a method on the access object by name through reflection.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CORE;
using CORE.Interfaces;
using CORE.RequestAndResponses;
using CORE.Synchronizing;

namespace PnP.SyncSide
{
    // the base of a client plug-in: what the plug-in does not override hands on to its IClientAccess
    public abstract class DataSynchronizer : IClientSynchronizer
    {
        protected String Name { get; private set; }
        protected SynchronizerSettings Settings { get; private set; }
        protected CoreConnectionV8 Core { get; private set; }
        protected SynchronizeProcessInfo SyncInfo { get; private set; }

        public abstract String SupportEmailAddress { get; }

        public abstract IClientAccess DataAccess { get; }

        public MessageResponse IsOnline => DataAccess.IsOnline();

        public virtual void Setup(String name, SynchronizerSettings settings, CoreConnectionV8 core)
        {
            Name = name;
            Settings = settings;
            Core = core;
        }

        public abstract List<JournalIndex> GetNextJournals();

        public abstract JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem);

        public virtual void AfterUpdateToCoreItemJournal(String repoName, String key, JObject coreItem)
        {
        }

        public virtual void DeleteItem(String repoName, String clientKey)
        {
        }

        public void ProcessingJournal(String journalKey)
        {
            DataAccess.SetProcessingJournalRecord(journalKey);
        }

        public void ArchieveJournal(String journalKey)
        {
            DataAccess.SetArchiveJournalRecord(journalKey);
        }

        public void InformPersonal(SynchronizeProcessInfo info)
        {
            DataAccess.InformLabPersonal(info);
        }

        public void CleanUpArchives()
        {
            DataAccess.CleanUpIfNeeded();
        }

        public void SetCurrentSyncInformation(SynchronizeProcessInfo info)
        {
            // Kept for subclasses to read; nothing here clears it, so it holds the last info set
            // until it is replaced.
            SyncInfo = info;
        }

        public KeyResponse AddNewItem(String repoName, String json)
        {
            // A "TestOrder" repository goes to SubmitNewOrder, and every other repository name
            // goes to ModifyRecords. No client key is known yet, so UniqueId stays null and only
            // the access's answer decides Compete.
            if (repoName == "TestOrder")
                return ToKeyResponse(DataAccess.SubmitNewOrder(ToSlimModel(json), ToModel(json)), null);
            return ToKeyResponse(DataAccess.ModifyRecords(repoName, ToSlimModel(json), ToModel(json)), null);
        }

        public KeyResponse UpdateItem(String repoName, String clientKey, String json)
        {
            if (repoName == "TestOrder")
            {
                // For test orders the access can refuse the update first; a failed answer is
                // returned with the client key, and the item is not written.
                MessageResponse before = DataAccess.BeforeUpdateToTestOrder(clientKey);
                if (!before.IsGood)
                    return ToKeyResponse(before, clientKey);
            }
            // The client key is only echoed back in the response; it is not passed to
            // ModifyRecords.
            return ToKeyResponse(DataAccess.ModifyRecords(repoName, ToSlimModel(json), ToModel(json)), clientKey);
        }

        // calls the client access's public method of the runner's name and keeps its answer
        public void RunMethod(RunnerInfo runner)
        {
            // GetMethod with a name alone finds only public methods, and it throws
            // AmbiguousMatchException when that name is overloaded.
            MethodInfo method = DataAccess.GetType().GetMethod(runner.MethodName);
            if (method == null)
                throw new MissingMethodException(DataAccess.GetType().FullName, runner.MethodName);
            // Invoked with no arguments, so the method must take none; an exception it throws
            // comes out wrapped in a TargetInvocationException.
            Object result = method.Invoke(DataAccess, null);
            // A string result is kept as it is, and anything else is serialized, so a void method
            // (null result) gives the text "null".
            runner.Results = result as String ?? JsonConvert.SerializeObject(result);
        }

        private static KeyResponse ToKeyResponse(MessageResponse response, String clientKey)
        {
            return new KeyResponse() { Compete = response.IsGood, ErrorMessage = response.Message, UniqueId = clientKey };
        }

        private static Dictionary<String, Object> ToModel(String json)
        {
            // Values keep Newtonsoft's types: nested objects and arrays stay JObject and JArray,
            // and whole numbers become Int64.
            return JsonConvert.DeserializeObject<Dictionary<String, Object>>(json);
        }

        // the model without its empty values: null, "", [] and {}
        private static Dictionary<String, Object> ToSlimModel(String json)
        {
            JObject item = JObject.Parse(json);
            RemoveEmptyValues(item);
            return item.ToObject<Dictionary<String, Object>>();
        }

        /// <summary>
        /// Works depth first, so children are cleared before their container is tested. For
        /// example, {"a":{"b":""},"c":0} first loses b, then loses a because it is now an empty
        /// object, which leaves {"c":0}. ToList copies the children so that removing one does not
        /// break the loop.
        /// </summary>
        private static void RemoveEmptyValues(JToken token)
        {
            foreach (JToken child in token.Children().ToList())
            {
                // Object members are tested by their value but removed as the whole property;
                // array items are tested and removed directly.
                JToken value = child is JProperty ? ((JProperty)child).Value : child;
                RemoveEmptyValues(value);
                // Only null, "" and empty objects or arrays are removed; 0, false and strings of
                // spaces stay.
                if (value.Type == JTokenType.Null || (value.Type == JTokenType.String && (String)value == "") || (value is JContainer && !value.HasValues))
                    child.Remove();
            }
        }
    }
}
