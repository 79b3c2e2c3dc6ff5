/*
 * Runs the 7z.exe command-line tool to add a path to an archive or to extract an archive into a
 * folder. It waits for the tool to finish and throws if the exit code is non-zero.
 */
using System;
using System.Diagnostics;

namespace LorraRex.Core.Support
{
    public class SevenZip
    {
        public static void AddToArchive(string src, string archive)
        {
            string arguments =
                string.Format("a \"{0}\" \"{1}\"", archive, src);
            Execute(arguments);
        }

        public static void ExtractArchive(string archive, string outputPath)
        {
            string arguments =
                string.Format("e \"{0}\" -o\"{1}\"", archive, outputPath);
            Execute(arguments);
        }

        private static void Execute(string arguments)
        {
            using (Process p = new Process())
            {
                p.StartInfo.FileName = "7z.exe";
                p.StartInfo.Arguments = arguments;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                // Lowering the priority is best-effort: if setting it throws, for example because
                // the process has already exited, the error is ignored.
                try
                {
                    p.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                catch
                {
                }
                p.WaitForExit();
                // The exception message includes the full argument string, so the failing paths
                // appear in it.
                if (p.ExitCode != 0) throw new Exception("The command 7z.exe " + arguments + " failed with exit code " + p.ExitCode);
            }
        }
    }
}
