/*
 * Checks the runner's general RPC calls, each test in a separate process: version and assembly
 * info, how the config file and the command line set Language, struct round trips, exit by
 * notification, and an AES encryption round trip.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace MWPNRunner.Tests
{
    public class RunnerTests : RunnerTestBase
    {
        [Fact]
        public async Task AnswersVersionAssemblyInfoAndCommandLineLanguage()
        {
            // The file in the working directory says de and the command line says en; en must win.
            File.WriteAllText(Path.Combine(_workDir, "config.json"), "{ \"Language\": \"de\" }");
            using (RunnerProcess runner = new RunnerProcess(_workDir, "--Language", "en"))
            {
                string version = await runner.Call<string>("GetVersion");
                Dictionary<string, string> info = await runner.Call<Dictionary<string, string>>("GetAssemblyInfo");
                Assert.Equal(version, info["Version"]);
                // Order sorts the keys, so the check does not depend on dictionary order.
                Assert.Equal(new[] { "Authors", "Company", "Copyright", "Description", "Version" }, info.Keys.Order());
                Assert.All(info.Values, Assert.NotNull);
                Assert.Equal("en", await runner.Call<string>("GetLanguage"));
            }
        }

        [Fact]
        public async Task SettingsFileSetsLanguage()
        {
            File.WriteAllText(Path.Combine(_workDir, "config.json"), "{ \"Language\": \"de\" }");
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                Assert.Equal("de", await runner.Call<string>("GetLanguage"));
            }
        }

        [Fact]
        public async Task RunTestAndTestStructArrayRoundTripStructs()
        {
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                // The int comes back as TestInt, and the string and the float come back inside
                // InnerStruct.
                JObject testStruct = await runner.Call<JObject>("RunTest", 7, "seven", true, 7.5, 0.25f);
                Assert.Equal(7, (int)testStruct["TestInt"]);
                Assert.Equal("seven", (string)testStruct["InnerStruct"]["InnerString"]);
                Assert.Equal(0.25f, (float)testStruct["InnerStruct"]["InnerFloat"]);
                // TestStructArray returns that many deep-equal copies; a count of zero gives null
                // rather than an empty list.
                List<JObject> copies = await runner.Call<List<JObject>>("TestStructArray", testStruct, 2);
                Assert.Equal(2, copies.Count);
                Assert.All(copies, copy => Assert.True(JToken.DeepEquals(testStruct, copy)));
                Assert.Null(await runner.Call<List<JObject>>("TestStructArray", testStruct, 0));
            }
        }

        [Fact]
        public async Task ExitEndsTheProcess()
        {
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                // A notification expects no reply, so nothing waits on an answer from a runner
                // that is shutting down; the exit code must be 0.
                await runner.Rpc.NotifyAsync("Exit");
                Assert.True(runner.Process.WaitForExit(10000));
                Assert.Equal(0, runner.Process.ExitCode);
            }
        }

        [Fact]
        public async Task DecryptGivesBackEncryptedText()
        {
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                // The same key string is used both ways. Only the round trip is checked, not the
                // cipher bytes.
                byte[] cipherText = await runner.Call<byte[]>("EncryptStringToBytes_AES", "MicroWIN SMART", "0123456789abcdef");
                Assert.NotEmpty(cipherText);
                Assert.Equal("MicroWIN SMART", await runner.Call<string>("DecryptStringFromBytes_AES", cipherText, "0123456789abcdef"));
            }
        }
    }
}
