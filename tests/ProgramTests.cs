using System;
using System.Diagnostics;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        // starts the program as its users do and types commands into it
        internal static String RunProgram(String input)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "CORE.Synchronizer.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process program = Process.Start(start))
            {
                program.StandardInput.Write(input);
                program.StandardInput.Close();
                String output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                return output;
            }
        }

        [Fact]
        public void StartAnswersTypedCommandsAndStops()
        {
            String output = RunProgram("pending\nwhat\nrelogin\nstop\n");

            Assert.Contains("BEGIN Do Sync Process", output);
            Assert.Contains("CORE: 0", output);
            Assert.Contains("Commands: sync, online, pending", output);
            Assert.Contains("relogin: done.", output);
            Assert.Contains("LimsConnect Has been STOPPED!", output);
        }
    }
}
