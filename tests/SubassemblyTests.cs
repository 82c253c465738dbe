/*
 * The tests copy a host executable, a subassembly dll and a proxy template into a new temp folder,
 * run the host under mono, and check its exit code, its combined output and the generated proxy
 * dll. The constructor gives each test its own folder, and Dispose deletes it. Several tests run
 * the host twice and change the template between the runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Subassembly.Tests
{
    // Each test runs the Civil 3D stand-in under mono in a new folder: the static constructor runs once a process.
    public class SubassemblyTests : IDisposable
    {
        private const string ProxyLine = ": CH_DE_Graben_verbaut_gemaess_EN1610_V2020, 5d525468057f4264a3600933b7deb29d.xaml, 13.0.613.0";
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private string ProxyDll => Path.Combine(_folder, "5d525468057f4264a3600933b7deb29d_Proxy.dll");
        private string Template => Path.Combine(_folder, "ProxyDllTemplate.tpl");

        public SubassemblyTests()
        {
            // The path climbs four levels from the test output folder, and File.Copy throws if any
            // of the three files is missing there.
            string hostFolder = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Civil3D/bin/Debug/net48");
            foreach (string file in new[] { "acad.exe", "5d525468057f4264a3600933b7deb29d.dll", "ProxyDllTemplate.tpl" })
                File.Copy(Path.Combine(hostFolder, file), Path.Combine(_folder, file));
        }

        public void Dispose() => Directory.Delete(_folder, true);

        private (int ExitCode, string Output) RunHost()
        {
            var start = new ProcessStartInfo("mono", "acad.exe 5d525468057f4264a3600933b7deb29d.dll Subassembly.CH_DE_Graben_verbaut_gemaess_EN1610_V2020")
                { WorkingDirectory = _folder, RedirectStandardOutput = true, RedirectStandardError = true };
            using Process host = Process.Start(start);
            // Stderr is read asynchronously while stdout is read to the end, so a child that fills
            // one pipe cannot block the test. The output is stdout followed by stderr.
            var error = host.StandardError.ReadToEndAsync();
            string output = host.StandardOutput.ReadToEnd() + error.Result;
            host.WaitForExit();
            return (host.ExitCode, output);
        }

        [Fact]
        public void FirstRunBuildsTheProxyAndForwardsTheFourCalls()
        {
            var (exitCode, output) = RunHost();

            Assert.Equal(0, exitCode);
            Assert.True(File.Exists(ProxyDll));
            // Expects exactly four non-empty lines in call order, each a method name followed by
            // ProxyLine, so any extra output fails the test.
            Assert.Equal(new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" }.Select(call => call + ProxyLine),
                output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(-1, false)]
        public void ProxyIsRebuiltOnlyWhenTheTemplateIsNewer(int templateMinutesAfterProxy, bool rebuilt)
        {
            RunHost();
            // A rebuilt proxy prints "changed template" in its output, which shows whether the
            // second run rebuilt it.
            File.WriteAllText(Template, File.ReadAllText(Template).Replace("%Version_Proxy%", "changed template"));
            // With +1 the template is a minute newer than the proxy, so a rebuild is expected.
            // With -1 it is older, so the first proxy is kept.
            File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyDll).AddMinutes(templateMinutesAfterProxy));

            var (exitCode, output) = RunHost();

            Assert.Equal(0, exitCode);
            Assert.Equal(rebuilt, output.Contains("changed template"));
        }

        [Fact]
        public void ExistingProxyIsLoadedWithoutTemplate()
        {
            RunHost();
            // Deleting the template shows the second run needs only the proxy built by the first
            // run.
            File.Delete(Template);

            var (exitCode, output) = RunHost();

            Assert.Equal(0, exitCode);
            Assert.Contains(ProxyLine, output);
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsTheRun()
        {
            // No proxy exists yet in the fresh folder, so a failed compile must give a nonzero
            // exit code and leave no proxy dll.
            File.WriteAllText(Template, "not C#");

            var (exitCode, output) = RunHost();

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Failed to compile assembly from source!", output);
            Assert.False(File.Exists(ProxyDll));
        }
    }
}
