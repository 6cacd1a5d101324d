using System;
using System.IO;
using System.Linq;
using System.Threading;
using VisualStudio;
using Xunit;

namespace VSSpeeder.Tests
{
    /// <summary>
    /// One IDE stand-in for the whole run, on a copy of examples/Sample, with the add-in loaded
    /// from its registration file: the add-in connects once a process.
    /// </summary>
    public class IdeFixture : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();

        public IdeFixture()
        {
            var examples = Here;
            while (!Directory.Exists(Path.Combine(examples, "examples", "Sample")))
                examples = Path.GetDirectoryName(examples);
            SampleDirectory = Path.Combine(Path.GetTempPath(), "vsspeeder-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(Path.Combine(examples, "examples", "Sample"), "*", SearchOption.AllDirectories)
                                          .Where(f => !f.Contains("/bin/") && !f.Contains("/obj/")))
            {
                var copy = SampleDirectory + file.Substring(Path.Combine(examples, "examples", "Sample").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Ide = Ide.Start(Path.Combine(SampleDirectory, "Sample.sln"), Here, _log);
        }

        /// <summary>The folder of the test assembly, where the IDE, the add-in and its registration lie.</summary>
        public static readonly string Here = Path.GetDirectoryName(typeof(IdeFixture).Assembly.Location);

        public Ide Ide { get; private set; }
        public string SampleDirectory { get; private set; }

        /// <summary>What the IDE echoed after the given mark, a length of its log.</summary>
        public string LogSince(int mark)
        {
            lock (_log) return _log.ToString().Substring(mark);
        }

        public int LogMark
        {
            get { lock (_log) return _log.GetStringBuilder().Length; }
        }

        /// <summary>Runs a command and waits until its builds are over.</summary>
        public string Run(string command)
        {
            var mark = LogMark;
            Ide.Run(command);
            Ide.WaitUntilIdle();
            return LogSince(mark);
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Ide.Exit();
            Directory.Delete(SampleDirectory, true);
        }
    }

    [CollectionDefinition("IDE")]
    public class IdeCollection : ICollectionFixture<IdeFixture>
    {
    }
}
