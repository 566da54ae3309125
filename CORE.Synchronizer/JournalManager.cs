/*
 * Keeps local queues of journals and runners as files, one folder per queue under
 * Settings.JournalLocation. A file's extension is its state (pending, skipped, synced, error or
 * runner), and its name starts with a zero-padded priority and then a tick count, so the ordinal
 * sort in QueueFiles yields the lowest priority number first and then the oldest file. MoveJournal
 * changes a journal's state by writing the record under the new extension and deleting the old
 * file, and it keeps JournalFilePath on the current file. Every method is static and reads the
 * static Settings, so a JournalManager must be constructed before any of them is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CORE.Synchronizing;

namespace CORE.Synchronizer
{
    // the local journal queues: a folder per queue (a client's name or CORE's service code) under JournalLocation,
    // a file per journal or runner, named by priority and age so that the name orders them
    internal class JournalManager
    {
        /// <summary>
        /// Path.ChangeExtension can swap these state extensions safely because the file stem
        /// (priority_ticks_guid in "N" format) holds no dot.
        /// </summary>
        private const String PendingExtension = ".Journal";
        private const String SkippedExtension = ".Skipped";
        private const String SyncedExtension = ".Synced";
        private const String ErrorExtension = ".Error";
        private const String RunnerExtension = ".Runner";
        /// <summary>
        /// Runs ArchiveRunner one call at a time across the threads of this process.
        /// </summary>
        private static readonly Object RunnerLock = new Object();
        /// <summary>
        /// Shared by all callers; constructing another JournalManager replaces it for every queue.
        /// </summary>
        private static SynchronizerSettings Settings;

        public JournalManager(SynchronizerSettings settings)
        {
            Settings = settings;
        }

        public static void SaveJournal(String queueName, JournalRecord journal)
        {
            // Each call makes a new path, so saving one record twice gives two files, and
            // JournalFilePath is overwritten with the newest path.
            journal.JournalFilePath = NewFilePath(queueName, journal.Priority, PendingExtension);
            FileStorage.DumpToFile(journal.JournalFilePath, journal);
        }

        public static JournalRecord GetNextJournal(String queueName)
        {
            // Take(1) runs before loading, so only the first file in name order is read; an empty
            // or missing folder gives null.
            return LoadJournals(QueueFiles(queueName, PendingExtension).Take(1)).FirstOrDefault();
        }

        public static List<JournalRecord> GetStoredJournals(String queueName, Int32 count)
        {
            // Both kinds share one folder, so the full paths differ only in the name, and the
            // merged sort interleaves skipped journals with pending ones by priority and age; a
            // count of 0 or less returns all of them.
            var files = QueueFiles(queueName, PendingExtension).Concat(QueueFiles(queueName, SkippedExtension)).OrderBy(x => x, StringComparer.Ordinal);
            return LoadJournals(count > 0 ? files.Take(count) : files);
        }

        public static void SkipJournal(JournalRecord journal)
        {
            MoveJournal(journal, SkippedExtension);
        }

        public static void ReprocessSkippedJournals(String queueName)
        {
            // The stem is kept, so each journal returns to the place it held in the order before
            // it was skipped.
            foreach (String file in QueueFiles(queueName, SkippedExtension))
                File.Move(file, Path.ChangeExtension(file, PendingExtension));
        }

        public static void ArchiveJournal(JournalRecord journal)
        {
            MoveJournal(journal, SyncedExtension);
        }

        public static void ErrorJournal(JournalRecord journal)
        {
            MoveJournal(journal, ErrorExtension);
        }

        public static void DistributJournalToOtherClients(JournalRecord journal)
        {
            // SaveJournal overwrites JournalFilePath with each copy's path, so it is saved here
            // and restored below to keep the record on its own queue file; the sending client
            // (From) gets no copy, and with no other client nothing is written.
            String filePath = journal.JournalFilePath;
            foreach (SynchronizerInfo client in Settings.Synchronizers.Where(x => x.Name != journal.From))
                SaveJournal(client.Name, journal);
            journal.JournalFilePath = filePath;
        }

        // a runner that names no client goes to every client
        public static void DistributRunner(RunnerInfo runner)
        {
            // Runners are saved at priority 0, so within a client folder they sort by age alone.
            var clientNames = String.IsNullOrEmpty(runner.ClientName) ? Settings.Synchronizers.Select(x => x.Name) : new String[] { runner.ClientName };
            foreach (String clientName in clientNames)
                FileStorage.DumpToFile(NewFilePath(clientName, 0, RunnerExtension), runner);
        }

        public static List<RunnerInfo> GetMethodRunners(String clientName)
        {
            // Loaded oldest first; RunnerFilePath records the source file so that ArchiveRunner
            // can replace it.
            return QueueFiles(clientName, RunnerExtension).Select(file =>
            {
                RunnerInfo runner = FileStorage.LoadFromFile<RunnerInfo>(file);
                runner.RunnerFilePath = file;
                return runner;
            }).ToList();
        }

        // may be called more than once for one runner: the archived copy is written again with its Results
        public static void ArchiveRunner(RunnerInfo runner)
        {
            // File.Delete does not throw when the runner file is already gone, so a repeated call
            // just rewrites the .Synced copy.
            lock (RunnerLock)
            {
                FileStorage.DumpToFile(Path.ChangeExtension(runner.RunnerFilePath, SyncedExtension), runner);
                File.Delete(runner.RunnerFilePath);
            }
        }

        private static void MoveJournal(JournalRecord journal, String extension)
        {
            // The new file is written before the old one is deleted, so a failed write leaves the
            // old file in place.
            String oldPath = journal.JournalFilePath;
            journal.JournalFilePath = Path.ChangeExtension(oldPath, extension);
            FileStorage.DumpToFile(journal.JournalFilePath, journal);
            File.Delete(oldPath);
        }

        private static List<JournalRecord> LoadJournals(IEnumerable<String> files)
        {
            return files.Select(file =>
            {
                // The path is taken from the file actually read, not from any value stored inside
                // it.
                JournalRecord journal = FileStorage.LoadFromFile<JournalRecord>(file);
                journal.JournalFilePath = file;
                return journal;
            }).ToList();
        }

        private static IEnumerable<String> QueueFiles(String queueName, String extension)
        {
            // A queue that nothing has been saved to yet reads as empty instead of throwing.
            String folder = Path.Combine(Settings.JournalLocation, queueName);
            if (!Directory.Exists(folder))
                return new String[0];
            // The comparison is ordinal, so the order does not depend on culture; with fixed-width
            // numeric fields it matches numeric order.
            return Directory.GetFiles(folder, "*" + extension).OrderBy(x => x, StringComparer.Ordinal);
        }

        private static String NewFilePath(String queueName, Int32 priority, String extension)
        {
            // Example: priority 5 at tick 123 gives "0000000005_0000000000000000123_<32 hex
            // digits>.Journal"; the GUID keeps names unique when two files share one tick.
            String name = String.Format("{0:D10}_{1:D19}_{2:N}{3}", priority, DateTime.Now.Ticks, Guid.NewGuid(), extension);
            return Path.Combine(Settings.JournalLocation, queueName, name);
        }
    }
}
