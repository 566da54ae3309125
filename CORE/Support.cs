/*
 * Logs the synchronizer's progress and adds two short JObject accessors. StatusLogger writes each
 * line under one lock shared by every instance. When CurrentSyncInfo is set, the line also goes
 * into that info's log. BeginBranch and EndBranch raise and lower the indent, while FinishLog
 * resets it and closes the run with a timestamp line.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using CORE.Synchronizing;

namespace CORE.Support
{
    // writes each event to the console and to its file in the program folder, indented by the open branches
    public class StatusLogger
    {
        private static readonly Object WriteLock = new Object();
        private readonly String _filePath;
        /// <summary>
        /// Counts open branches for this logger only; each one indents by two spaces.
        /// </summary>
        private Int32 _depth = 0;

        public StatusLogger(String fileName)
        {
            _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        public SynchronizeProcessInfo CurrentSyncInfo { get; set; }

        public void BeginBranch(String name)
        {
            LogEvent("BEGIN " + name);
            // BEGIN is written at the outer depth and END after stepping back, so a pair lines up;
            // extra EndBranch calls stop at zero.
            _depth++;
        }

        public void EndBranch(String name)
        {
            if (_depth > 0)
                _depth--;
            LogEvent("END " + name);
        }

        public void LogEvent(String message, Boolean sendToSlack = false)
        {
            Write(message);
            if (sendToSlack)
                AddToSlack(message);
        }

        public void LogError(String message)
        {
            Write("ERROR: " + message);
        }

        public void FinishLog()
        {
            _depth = 0;
            // Local time, written as year-month-day hours:minutes:seconds.
            Write("----- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        private void Write(String message)
        {
            String line = new String(' ', _depth * 2) + message;
            lock (WriteLock)
            {
                Console.WriteLine(line);
                File.AppendAllText(_filePath, line + Environment.NewLine);
                // The sync info's log gets the message without its indent.
                CurrentSyncInfo?.Log.Add(message);
            }
        }

        // Slack cannot be reached from here: the message goes to the console, marked as such
        public static void AddToSlack(String message)
        {
            // Takes the same lock as Write, so these lines never interleave with log lines.
            lock (WriteLock)
                Console.WriteLine("[SLACK] " + message);
        }
    }

    public static class JObjectExtensions
    {
        public static JToken Get(this JObject item, String name)
        {
            // A missing name gives null, as the JObject indexer does.
            return item[name];
        }

        public static void Set(this JObject item, String name, JToken value)
        {
            item[name] = value;
        }
    }
}
