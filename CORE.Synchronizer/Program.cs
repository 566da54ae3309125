/*
 * Console host that starts a Processor and then runs commands read from standard input, one line
 * at a time. Each line is trimmed and lowercased, so "  SYNC " runs as "sync". An exception thrown
 * by a command is printed and the loop goes on. "stop" stops the processor and returns from Main.
 * If input ends without "stop", Main sleeps forever, which keeps the process alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CORE.Synchronizer
{
    internal class Program
    {
        private static void Main(String[] args)
        {
            // relative LibraryFile and JournalLocation settings resolve in the program's folder
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Started before any command is read, so the processor is already running while the
            // program waits for input.
            Processor processor = new Processor();
            processor.Start();
            String line;
            // ReadLine gives null once standard input ends, for example when piped input is
            // closed.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    // Only "stop" returns false here, and returning from Main ends the program.
                    if (!RunCommand(processor, line.Trim().ToLower()))
                        return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            // Reached only when input ends without "stop".
            Thread.Sleep(Timeout.Infinite);
        }

        private static Boolean RunCommand(Processor processor, String command)
        {
            // Cases that return true directly (empty line, online, pending, unknown text) print no
            // "done" line; cases that break print "<command>: done.".
            switch (command)
            {
                case "":
                    return true;
                case "sync":
                    processor.DoSyncProcess();
                    break;
                case "online":
                    Print(processor.CheckClientsAreOnline());
                    return true;
                case "pending":
                    Console.WriteLine("CORE: " + processor.HowManyPendingJournalForCore());
                    Print(processor.HowManyPendingJournalsForClients());
                    return true;
                case "cleanup":
                    processor.CleanUp();
                    break;
                case "notify":
                    processor.ProcessNotifications();
                    break;
                case "relogin":
                    processor.ResetCoreLogin();
                    break;
                case "icd":
                    processor.TestIcdLookup();
                    break;
                case "queue":
                    processor.CreateQueueTable();
                    break;
                case "convert":
                    processor.ConvertToOldCore();
                    break;
                case "stop":
                    processor.Stop();
                    return false;
                default:
                    // An unknown command only prints this list and keeps the loop running.
                    Console.WriteLine("Commands: sync, online, pending, cleanup, notify, relogin, icd, queue, convert, stop");
                    return true;
            }
            Console.WriteLine(command + ": done.");
            return true;
        }

        private static void Print(List<String> lines)
        {
            foreach (String line in lines)
                Console.WriteLine(line);
        }
    }
}
