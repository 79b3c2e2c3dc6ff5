/*
 * Builds a throwaway copy of the built program and of the stubs' data under a new temp folder,
 * edits its config file, and runs the repository's start script with bash against that copy. The
 * copy is found through environment variables. The constructor has to run first because it lays
 * out Home and Data, which Set, Dropbox, Sheet, Run and Start all read. Run waits for the script
 * and returns its text, while Start hands back the live process for modes that keep running.
 * Dispose deletes the whole temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LorraRex.Core.OpenXML.BasicTable;

namespace IQRetail.Tests
{
    /// <summary>
    /// A copy of the built program and of the stand-ins' data in a folder of its own, run the way
    /// users run it: through the start script, with its switches.
    /// </summary>
    public class ProgramRun : IDisposable
    {
        /// <summary>
        /// Four levels above the test assembly's folder is taken as the repository root, which
        /// holds the build output, stubs, samples and the iqretail start script.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        public string Home { get; private set; }
        public string Data { get; private set; }

        public ProgramRun(string erpType, IDictionary<string, string> settings = null)
        {
            // A new GUID per instance gives each test its own files even when tests run in
            // parallel; Home and Data are siblings under it, so Dispose can delete their common
            // parent.
            var folder = Path.Combine(Path.GetTempPath(), "iqretail-" + Guid.NewGuid().ToString("N"));
            Home = Path.Combine(folder, "program");
            Data = Path.Combine(folder, "data");
            // What earlier runs of the build folder left (its Dropbox, logs) stays behind.
            Copy(Path.Combine(Root, "LorraRex.Reptile.Integration.IQRetail", "bin", "Debug", "net48"), Home, "Dropbox", "EventLog", "TextWriterOutput.log", "ErrorLog.log");
            // A stub with no data folder still gets an empty folder, because Copy creates the
            // target before it checks the source.
            foreach (var stub in new[] { "IQEntAPI", "Encore", "PallIntegration" })
            {
                Copy(Path.Combine(Root, "stubs", stub, "data"), Path.Combine(Data, stub));
            }
            // Dropbox was left out of the copy, so the folders the jobs read from and write to are
            // made here.
            foreach (var subFolder in new[] { "Imports", "Imports/Products", "Exports" })
            {
                Directory.CreateDirectory(Path.Combine(Home, "Dropbox", subFolder));
            }
            if (erpType == "Palladium")
            {
                // Palladium reads its column maps from .\Config, as the README says to set up.
                foreach (var map in Directory.GetFiles(Path.Combine(Home, "Config", "Palladium")))
                {
                    // The overwrite flag replaces a same-named file already in Config with the
                    // Palladium version.
                    File.Copy(map, Path.Combine(Home, "Config", Path.GetFileName(map)), true);
                }
            }
            // ERPType is written before the extra settings, so a settings entry named ERPType
            // would override it; a null settings argument just means no extra settings.
            Set("ERPType", erpType);
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                Set(setting.Key, setting.Value);
            }
        }

        public string Dropbox(params string[] path)
        {
            // The path is only built and never checked, e.g. Dropbox("Exports", "a.xml") gives
            // Home/Dropbox/Exports/a.xml whether or not the file exists.
            return Path.Combine(new[] { Home, "Dropbox" }.Concat(path).ToArray());
        }

        /// <summary>
        /// The header row and the rows of a workbook the program wrote into Dropbox/Imports.
        /// </summary>
        public List<object[]> Sheet(string file, out string[] header)
        {
            using (var stream = File.OpenRead(Dropbox("Imports", file)))
            using (var reader = new ExcelBasicTableReader(stream) { FirstRowContainsHeader = true })
            {
                // Column names come from the reader's Columns, and each row's values are copied
                // into an object array in column order, so tests can compare rows with
                // Assert.Equal on arrays.
                header = reader.Columns.Select(c => c.Name).ToArray();
                return reader.RowValues.Select(r => r.Cast<object>().ToArray()).ToList();
            }
        }

        public void Set(string key, string value)
        {
            var configFile = Path.Combine(Home, "IQRetail.exe.config");
            // Each call loads, edits and saves the whole file, so a setting changed between two
            // Run calls takes effect on the next run. Single throws if no add element has that
            // key, so only keys already in the copied config can be set.
            var config = XDocument.Load(configFile);
            config.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            config.Save(configFile);
        }

        /// <summary>
        /// The start script's output, standard error after standard output.
        /// </summary>
        public string Run(params string[] arguments)
        {
            using (var process = Start(arguments))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end; reading the two one after another could hang if the child filled the error
                // pipe while the test waited on output.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                // This wait begins only after standard output has closed; the kill after 120
                // seconds covers a process that closed its output but kept running.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                }
                // Reading error.Result blocks until standard error is fully read, so the returned
                // text holds all of both streams.
                return output + error.Result;
            }
        }

        /// <summary>
        /// The start script running, its output redirected.
        /// </summary>
        public Process Start(params string[] arguments)
        {
            // Every argument, the script path included, is wrapped in double quotes, so a path
            // with spaces stays one argument to bash.
            var start = new ProcessStartInfo("bash", string.Join(" ", new[] { Path.Combine(Root, "iqretail") }.Concat(arguments).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            // These variables tell the script where this copy's program lives and where each
            // stub's data folder is.
            start.EnvironmentVariables["IQRETAIL_HOME"] = Home;
            start.EnvironmentVariables["IQ_API_DATA"] = Path.Combine(Data, "IQEntAPI");
            start.EnvironmentVariables["ENCORE_DATA"] = Path.Combine(Data, "Encore");
            start.EnvironmentVariables["PALLADIUM_DATA"] = Path.Combine(Data, "PallIntegration");
            var process = Process.Start(start);
            // Closing standard input at once means anything in the script that reads input gets
            // end of stream instead of waiting forever.
            process.StandardInput.Close();
            return process;
        }

        static void Copy(string from, string to, params string[] leftOut)
        {
            Directory.CreateDirectory(to);
            if (!Directory.Exists(from))
                return;
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Takes the path relative to from. For example, from /bin and file
                // /bin/Dropbox/x.txt give Dropbox/x.txt, and its first segment is in leftOut, so
                // the whole subtree is skipped. Only the first segment is matched, so a leftOut
                // name deeper in the tree is still copied.
                var relative = file.Substring(from.Length + 1);
                if (leftOut.Contains(relative.Split(Path.DirectorySeparatorChar)[0]))
                    continue;
                var target = Path.Combine(to, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // No overwrite is asked for, which is enough here because every target is under a
                // folder created for this instance.
                File.Copy(file, target);
            }
        }

        public void Dispose()
        {
            try
            {
                // An IOException, such as a file still held by a process, is ignored so cleanup
                // cannot fail the test; other exceptions still propagate.
                Directory.Delete(Path.GetDirectoryName(Home), true);
            }
            catch (IOException)
            {
            }
        }
    }
}
