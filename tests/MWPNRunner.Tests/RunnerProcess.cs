/*
 * Gives each test its own temporary working directory and a child runner process that is called
 * over JSON-RPC and disposed once the test case ends.
 */
using System.Diagnostics;
using StreamJsonRpc;

namespace MWPNRunner.Tests
{
    // Starts the built runner as the tool does, in a working directory of the test's, and talks JSON-RPC to it over standard input and output.
    public sealed class RunnerProcess : IDisposable
    {
        public const string GsdmlFolder = "\\Siemens\\STEP 7-MicroWIN SMART\\GSDML";

        public RunnerProcess(string workDir, params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The runner DLL comes from the test output directory, and the extra arguments follow
            // it, so they reach the runner's own command line, as in --Language en.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MWPNRunner.dll"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            Process = Process.Start(startInfo);
            Rpc = JsonRpc.Attach(Process.StandardInput.BaseStream, Process.StandardOutput.BaseStream);
        }

        public Process Process { get; }

        public JsonRpc Rpc { get; }

        public Task<T> Call<T>(string method, params object?[] args)
        {
            return Rpc.InvokeAsync<T>(method, args);
        }

        public void Dispose()
        {
            Rpc.Dispose();
            // Waits up to 10000 ms for the runner to exit after the RPC connection is disposed,
            // then kills it so a stuck runner cannot hang the test run.
            if (!Process.WaitForExit(10000))
            {
                Process.Kill();
            }
            Process.Dispose();
        }
    }

    public abstract class RunnerTestBase : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets a new mwpn- directory under the
        /// temp folder. Dispose deletes the directory with everything in it.
        /// </summary>
        protected readonly string _workDir = Directory.CreateTempSubdirectory("mwpn-").FullName;

        public void Dispose()
        {
            Directory.Delete(_workDir, true);
        }
    }
}
