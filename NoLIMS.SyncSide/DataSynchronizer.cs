using System;
using System.Collections.Generic;
using System.Linq;
using CORE;
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Support;
using CORE.Synchronizing;
using Newtonsoft.Json.Linq;
using PnP;

namespace NoLIMS.SyncSide
{
    using System.IO;

    public class DataSynchronizer : PnP.SyncSide.DataSynchronizer
    {

        public override string SupportEmailAddress => Common.Settings.SupportEmailAddress;

        public override PnP.SyncSide.IClientAccess DataAccess => Common.ClientAccess;


        public override void Setup(string yourAppId, SynchronizerSettings settings, CoreConnectionV8 provider)
        {
            base.Setup(yourAppId, settings, provider);
            Common.ClientId = yourAppId;
            Common.SyncSettings = settings;
            Common.Core = provider;
        }

        public override List<JournalIndex> GetNextJournals()
        {
            //This method gets called every cycle, it downloads the new result files and builds a journal for each pending file.
            var tempFolder = Common.ClientAccess.DownloadResultReports();
            //Immediate form, we can read this file at least
            var immediatePendingFiles = Directory.EnumerateFiles(tempFolder, "*.Pending");
            var result = new List<JournalIndex>();
            foreach (var pendingFile in immediatePendingFiles)
            {
                // The file name carries the keys. For example, T1.R7.Positive.pdf.Pending gives
                // keyData T1.R7.Positive.pdf, so parts 0 to 2 are the test order, the report and
                // the outcome. A name with fewer than three dot-separated parts throws and ends
                // the cycle, and a dot inside an id shifts the fields.
                var keyData = System.IO.Path.GetFileNameWithoutExtension(pendingFile);
                var splitData = keyData.Split('.');
                var testOrderId = splitData[0];
                var reportId = splitData[1];
                var outcome = splitData[2];
                // JournalRecordKey keeps the full local path, because UpdateCoreJournalItem reads
                // the report bytes from it.
                var journal = new JournalIndex
                {
                    CrudAction = "Upsert",
                    ItemKey = reportId,
                    ItemLocation = pendingFile,
                    JournalRecordKey = pendingFile,
                    Priority = 100,
                    RepoName = "Report"
                };
                result.Add(journal);
            }

            return result;
        }

        public override JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem)
        {
            //RepoName contains the name of the table you are downloading.  From this you know what the record type is you are getting
            //so you can do special formatting from this point.
            //ItemKey contains the Object Key.
            //JournalRecordKey contains the path of the downloaded file; its name holds the test order, report and outcome.

            var keyData = Path.GetFileNameWithoutExtension(journal.JournalRecordKey);
            var splitData = keyData.Split('.');
            var testOrderId = splitData[0];
            var reportId = splitData[1];
            var outcome = splitData[2];

            var testOrder = Common.Core.Get<TestOrderInfo>("TestOrder", testOrderId);
            if (testOrder == null)
                return null; //TestOrder not here yet, wait until next interval.

            //Went to Pending
            testOrder.Outcome = "Pending";
            testOrder.OutcomePending = outcome;
            testOrder.UpsertClientKey(Common.ClientId, reportId);
            testOrder.Status = TestOrderStatus.Complete;
            // The test order is stored before the report is built, so if reading the file below
            // fails, the order is already marked Complete.
            Common.Core.Upsert("TestOrder", testOrder, false);

            //it always will be a new report
            var r = new ReportInfo
            {
                AttachedToClientKey = reportId,
                AttachedToEntity = "TestOrder",
                AttachedToKey = testOrderId,
                AttachedToRepo = "TestOrder"
            };
            // The report's client key is the whole keyData, while the test order got only
            // reportId.
            r.UpsertClientKey(Common.ClientId, keyData);
            r.TypeOfReport = "Final";
            r.Outcome = outcome;
            r.DateReceived = DateTime.Now;
            r.AttachmentFileBytes = File.ReadAllBytes(journal.JournalRecordKey);

            var jobject = JObject.FromObject(r);

            return jobject;
        }
    }
}
