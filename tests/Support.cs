/*
 * Gives the tests the project root, private copies of the sample farm store, a way to run
 * TimerService.exe under mono against a store, and lookups into the store's XML. A store's path
 * decides where the process writes, because its temp folder, log and mail folder sit beside
 * farm.xml. Tests in this assembly never run in parallel, so the shared work-folder store and the
 * timed job runs are never touched by two tests at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroVo.SPChainGang.Tests
{
    /// <summary>Farm stores written by the tests, and the Timer Service stand-in run on them.</summary>
    internal static class Support
    {
        /// <summary>
        /// Computed once, when the class is first used.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string SetupRoot = Path.Combine(Root, "001_TelroVoSPChainGangCore");

        /// <summary>The work folder of the web host and the FTP server that tests/run.sh started.</summary>
        public static string WorkDir
        {
            // The WORK_DIR environment variable takes precedence; without it, the work folder is
            // work/test under the root.
            get { return Environment.GetEnvironmentVariable("WORK_DIR") ?? Path.Combine(Root, "work", "test"); }
        }

        private static string FindRoot()
        {
            // Walks up the parent folders of the assembly's folder until one of them holds the
            // solution file.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "TelroVoSPChainGang.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>The sample farm, changed by edit, in a fresh folder of its own.</summary>
        public static string NewFarm(Action<XDocument> edit = null)
        {
            // A GUID in the folder name keeps every copy apart. Its tmp folder is created up
            // front, because Timer points TMPDIR there.
            var dir = Path.Combine(Path.GetTempPath(), "chaingang-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "tmp"));
            var doc = XDocument.Load(Path.Combine(Root, "stubs", "farm.xml"));
            // edit changes the loaded document before it is saved, so a test can remove lists or
            // properties from its copy.
            if (edit != null) edit(doc);
            var path = Path.Combine(dir, "farm.xml");
            doc.Save(path);
            return path;
        }

        /// <summary>Runs the Timer Service stand-in on the farm store, its temp folder beside the store.</summary>
        public static string Timer(string farm, params string[] args)
        {
            // Every argument is wrapped in quotes, so a job title with spaces reaches the process
            // as one argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TimerService.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The process finds the store and the setup root through these variables, not through
            // arguments.
            start.EnvironmentVariables["SP_FARM_STORE"] = farm;
            start.EnvironmentVariables["SP_SETUP_ROOT"] = SetupRoot;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The timer's temp folder sits beside the store, which is where Log reads
            // SPChainGang.log.
            start.EnvironmentVariables["TMPDIR"] = Path.Combine(Path.GetDirectoryName(farm), "tmp");
            using (var process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so neither full pipe can stall the process.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                // A nonzero exit code fails the test, using the combined output as the message.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        public static string Log(string farm)
        {
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(farm), "tmp", "SPChainGang.log"));
        }

        public static XElement List(XDocument farm, string title)
        {
            // First throws when no list has the title.
            return farm.Descendants("list").First(l => (string)l.Attribute("title") == title);
        }

        public static string Value(XElement item, string field)
        {
            // Returns null when the item has no value for the field.
            return (string)item.Elements("v").FirstOrDefault(v => (string)v.Attribute("n") == field);
        }

        /// <summary>The rows of the reports uploaded into the farm's reports library.</summary>
        public static string[] ReportRows(XDocument farm)
        {
            // Collects every report.csv item in the reports library. Splitting on both CR and LF
            // drops blank lines, and Skip(1) removes the header row of each report.
            return List(farm, "SPChainGang Reports").Elements("item").Where(i => (string)i.Attribute("name") == "report.csv")
                .SelectMany(i => ((string)i.Element("content")).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Skip(1)).ToArray();
        }
    }
}
