/*
 * Declares the data layer a client plug-in supplies, and DataSynchronizer forwards its calls here.
 * Orders and records arrive twice, as a slim model without empty values and as the full model. The
 * online check, the pre-update check and the two write calls answer with a MessageResponse.
 */
using System;
using System.Collections.Generic;
using CORE.RequestAndResponses;
using CORE.Synchronizing;

namespace PnP.SyncSide
{
    public interface IClientAccess
    {
        MessageResponse IsOnline();
        void CleanUpIfNeeded();
        void SetProcessingJournalRecord(String journalKey);
        void SetArchiveJournalRecord(String journalKey);
        void InformLabPersonal(SynchronizeProcessInfo info);
        MessageResponse BeforeUpdateToTestOrder(String clientKey);
        MessageResponse SubmitNewOrder(Dictionary<String, Object> slimOrder, Dictionary<String, Object> fullOrder);
        MessageResponse ModifyRecords(String repoName, Dictionary<String, Object> slimModel, Dictionary<String, Object> fullModel);
    }
}
