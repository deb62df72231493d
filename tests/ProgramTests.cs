using System.Diagnostics;
using System.IO;
using Xunit;

namespace EventLogManager.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ConsoleStartsAndStopsOnEnter()
        {
            var start = new ProcessStartInfo("mono", "EventLogManager.exe")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process program = Process.Start(start))
            {
                program.StandardInput.WriteLine();
                string output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                Assert.Contains("Run EventLogManager as a console!", output);
                Assert.Contains("Logger closed.", output);
            }
        }
    }
}
