/*
 * Runs the program with a Pastel ERP type through ProgramRun and counts how often it started the
 * external integration program, using the lines in IntegrationEXE.log under the copy's ERP folder.
 * Runs polls that log because the started program may write its line only after the start script
 * has returned. Each test gets a fresh ProgramRun, so the log starts empty and the counts build up
 * only within one test.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace IQRetail.Tests
{
    /// <summary>
    /// The Pastel jobs: the integration program (the IntegrationEXE stand-in), after the optional
    /// repair of another service.
    /// </summary>
    public class PastelTests
    {
        /// <summary>
        /// The lines of the stand-in's run log, once the program it started has written its line.
        /// </summary>
        static int Runs(ProgramRun program, int atLeast)
        {
            // Polls up to 50 times at 100 ms, about 5 seconds in all, for the log to reach atLeast
            // lines. It then returns the real count, which can be above atLeast, so the callers'
            // Assert.Equal also catches extra runs; it returns 0 if the log never appeared.
            var log = Path.Combine(program.Home, "ERP", "IntegrationEXE.log");
            for (var i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < atLeast); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        }

        [Fact]
        public void AllAndTestSetupEachRunTheIntegrationProgramOnce()
        {
            using (var program = new ProgramRun("Pastel"))
            {
                program.Run("/all");
                Assert.Equal(1, Runs(program, 1));
                program.Run("/testsetup");
                Assert.Equal(2, Runs(program, 2));
            }
        }

        [Fact]
        public void WithRepairServiceTheRunGoesOnWhetherTheTestFileIsThereOrNot()
        {
            using (var program = new ProgramRun("Pastel", new Dictionary<string, string> { { "RepairService", "true" }, { "TestFile", "TestFile.txt" } }))
            {
                var output = program.Run("/all");
                Assert.Equal(1, Runs(program, 1));
                Assert.DoesNotContain("Some Error Occurred", output);

                // The first run had no file in Dropbox/Imports and this one has it, so the two
                // runs cover both cases with RepairService on.
                File.WriteAllText(program.Dropbox("Imports", "TestFile.txt"), "test");
                output = program.Run("/all");
                Assert.Equal(2, Runs(program, 2));
                Assert.DoesNotContain("Some Error Occurred", output);
            }
        }

        [Fact]
        public void AnIntegrationProgramThatDoesNotExistIsReported()
        {
            // IntegrationEXE points at a path with no file, so starting it fails; the output must
            // carry the Win32Exception type and still show that Main exited.
            using (var program = new ProgramRun("Pastel", new Dictionary<string, string> { { "IntegrationEXE", "ERP/NoSuchProgram" } }))
            {
                var output = program.Run("/all");

                Assert.Contains("Some Error Occurred", output);
                Assert.Contains("System.ComponentModel.Win32Exception", output);
                Assert.Contains("Exiting Main", output);
            }
        }
    }
}
