using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CORE.Synchronizer;
using CORE.Synchronizing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class JournalManagerTests
    {
        /// <summary>
        /// Each test gets its own GUID-named folder, so journals left by another test never show up
        /// here.
        /// </summary>
        private readonly String _location = Path.Combine(AppContext.BaseDirectory, "JournalTests", Guid.NewGuid().ToString("N"));

        public JournalManagerTests()
        {
            SynchronizerSettings settings = new SynchronizerSettings() { JournalLocation = _location };
            settings.Synchronizers.Add(new SynchronizerInfo() { Name = "LabA" });
            settings.Synchronizers.Add(new SynchronizerInfo() { Name = "LabB" });
            // Constructed only for its effect: the tests call JournalManager's static methods.
            // Because that state is shared, the assembly turns off parallel tests.
            new JournalManager(settings);
        }

        [Fact]
        public void NextJournalIsTheLowestPriorityThenTheOldest()
        {
            // Saved in the order late, first, second. Lower Priority comes out first, and equal
            // priorities come out in save order.
            JournalManager.SaveJournal("CORE", new JournalRecord() { Title = "late", Priority = 900 });
            JournalManager.SaveJournal("CORE", new JournalRecord() { Title = "first", Priority = 100 });
            JournalManager.SaveJournal("CORE", new JournalRecord() { Title = "second", Priority = 100 });

            List<String> order = new List<String>();
            JournalRecord journal;
            while ((journal = JournalManager.GetNextJournal("CORE")) != null)
            {
                order.Add(journal.Title);
                JournalManager.ArchiveJournal(journal);
            }

            Assert.Equal(new[] { "first", "second", "late" }, order);
            // Archiving leaves each journal in the queue folder as a .Synced file.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(_location, "CORE"), "*.Synced").Length);
        }

        [Fact]
        public void SkippedJournalComesBackOnlyAfterReprocessing()
        {
            JournalManager.SaveJournal("LabA", new JournalRecord() { Title = "offline" });
            JournalRecord journal = JournalManager.GetNextJournal("LabA");
            journal.LastError = "LabA is Offline!";
            JournalManager.SkipJournal(journal);

            // A skipped journal is still stored but is not handed out again until it is
            // reprocessed.
            Assert.Null(JournalManager.GetNextJournal("LabA"));
            Assert.Single(JournalManager.GetStoredJournals("LabA", 0));

            JournalManager.ReprocessSkippedJournals("LabA");
            // The error recorded before skipping survives reprocessing.
            Assert.Equal("LabA is Offline!", JournalManager.GetNextJournal("LabA").LastError);
        }

        [Fact]
        public void DistributionSkipsTheSenderAndKeepsTheSendersFile()
        {
            JournalRecord journal = new JournalRecord() { Title = "from A", From = "LabA" };
            JournalManager.SaveJournal("CORE", journal);
            String path = journal.JournalFilePath;

            JournalManager.DistributJournalToOtherClients(journal);

            // The sender's file stays where it was, and the sender gets no copy.
            Assert.Equal(path, journal.JournalFilePath);
            Assert.Empty(JournalManager.GetStoredJournals("LabA", 0));
            Assert.Equal("from A", JournalManager.GetNextJournal("LabB").Title);
        }

        [Fact]
        public void RunnersGoToTheirClientAndArchiveWithResults()
        {
            // A runner with no ClientName goes to every client.
            JournalManager.DistributRunner(new RunnerInfo() { MethodName = "All" });
            JournalManager.DistributRunner(new RunnerInfo() { MethodName = "OnlyB", ClientName = "LabB" });

            Assert.Equal(new[] { "All" }, JournalManager.GetMethodRunners("LabA").Select(x => x.MethodName));
            List<RunnerInfo> runners = JournalManager.GetMethodRunners("LabB");
            Assert.Equal(new[] { "All", "OnlyB" }, runners.Select(x => x.MethodName));

            RunnerInfo runner = runners[1];
            // Archived once before Results is set and once after. The .Synced file must hold the
            // later results.
            JournalManager.ArchiveRunner(runner);
            runner.Results = "ran";
            JournalManager.ArchiveRunner(runner);

            Assert.Single(JournalManager.GetMethodRunners("LabB"));
            String archived = Path.ChangeExtension(runner.RunnerFilePath, ".Synced");
            Assert.Contains("ran", File.ReadAllText(archived));
        }
    }
}
