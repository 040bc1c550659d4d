/*
 * Drives the runner's GSD file calls from end to end. Each test lays out GSDML files and cache
 * files in the folder the runner scans, starts a fresh runner process, and checks what it loads,
 * lists, caches, copies and deletes. The second class runs alone because its template folder sits
 * in the shared output directory, where a runner started by another test would also load it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MWPNRunner.Tests
{
    public class GsdFileTests : RunnerTestBase
    {
        public const string GsdName = "GSDML-V2.35-Acme-Box-20190508.xml";
        /// <summary>
        /// Uses the name form with a time after the date, so both GSDML name forms are covered.
        /// </summary>
        private const string OtherGsdName = "GSDML-V2.35-Acme-Rack-20190508-101500.xml";

        private readonly string _gsdmlDir;

        public GsdFileTests()
        {
            _gsdmlDir = Path.Combine(_workDir, RunnerProcess.GsdmlFolder);
        }

        /// <summary>
        /// With valid false, DeviceIdentity lacks its DeviceID attribute, which the tests use to
        /// make the runner's check fail while the name and the XML stay well formed.
        /// File.WriteAllText replaces an existing file, which is how a test turns a loaded GSD
        /// invalid between two runs.
        /// </summary>
        public static string WriteGsd(string dir, string gsdName, bool valid)
        {
            Directory.CreateDirectory(dir);
            string gsdPath = Path.Combine(dir, gsdName);
            File.WriteAllText(gsdPath, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<ISO15745Profile xmlns=""http://www.profibus.com/GSDML/2003/11/DeviceProfile"">
  <ProfileHeader><ProfileIdentification>PROFINET Device Profile</ProfileIdentification></ProfileHeader>
  <ProfileBody><DeviceIdentity VendorID=""0x002A""{(valid ? @" DeviceID=""0x0101""" : "")} /></ProfileBody>
</ISO15745Profile>");
            return gsdPath;
        }

        /// <summary>
        /// This is the runner's cache of checked GSDs; the tests only look for a GSD's name in its
        /// text.
        /// </summary>
        private string CacheFileText()
        {
            return File.ReadAllText(Path.Combine(_gsdmlDir, "GSDFileValidCaches.json"));
        }

        [Fact]
        public async Task ImportCopiesLoadsListsAndCachesAValidGsd()
        {
            string sourceDir = Path.Combine(_workDir, "source");
            string gsdPath = WriteGsd(sourceDir, GsdName, true);
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                // The source path lies outside the GSDML folder, so the File.Exists check below
                // shows that the runner copied the file in.
                JObject imported = await runner.Call<JObject>("MicroWinImportGsdFile", gsdPath);
                Assert.True((bool)imported["IsSuccess"] && (bool)imported["IsValid"]);
                Assert.True(File.Exists(Path.Combine(_gsdmlDir, GsdName)));
                // The runner reports a path under the GSDML folder constant, not the source path
                // it was given.
                Assert.Equal(Path.Combine(RunnerProcess.GsdmlFolder, GsdName), await runner.Call<string>("GetGSDPath", GsdName));
                JObject installed = Assert.Single(await runner.Call<List<JObject>>("MicroWinGetInstalledGsds"));
                Assert.Equal(GsdName, (string)installed["GsdName"]);
                // The listed hash is the MD5 of the file bytes in BitConverter form: two uppercase
                // hex digits per byte joined by dashes, as in 0A-FF.
                Assert.Equal(BitConverter.ToString(MD5.HashData(File.ReadAllBytes(gsdPath))), (string)installed["HashValueString"]);
                Assert.Contains(GsdName, CacheFileText());

                // There are three failures: an empty path, a well-formed file whose name is not a
                // GSDML name, and a well-named file without DeviceID.
                string[] rejectedPaths = { "", WriteGsd(sourceDir, "device.xml", true), WriteGsd(sourceDir, OtherGsdName, false) };
                foreach (string rejectedPath in rejectedPaths)
                {
                    JObject rejected = await runner.Call<JObject>("MicroWinImportGsdFile", rejectedPath);
                    Assert.False((bool)rejected["IsSuccess"]);
                    Assert.NotEmpty(rejected["ErrorMessages"]);
                }
                // The content failure must not leave a copy in the GSDML folder.
                Assert.False(File.Exists(Path.Combine(_gsdmlDir, OtherGsdName)));
            }
        }

        [Fact]
        public async Task RemoveUnloadsUncachesAndDeletesAGsd()
        {
            // The file is written straight into the GSDML folder before the runner starts, so the
            // runner loads it at start rather than through an import.
            string gsdPath = WriteGsd(_gsdmlDir, GsdName, true);
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                // Removing the file must unload it, drop it from the listing and the cache, and
                // delete it, as the next four asserts check in turn.
                Assert.True((bool)(await runner.Call<JObject>("MicroWinRemoveGsdFile", GsdName))["IsSuccess"]);
                Assert.Null(await runner.Call<string>("GetGSDPath", GsdName));
                Assert.Empty(await runner.Call<List<JObject>>("MicroWinGetInstalledGsds"));
                Assert.DoesNotContain(GsdName, CacheFileText());
                Assert.False(File.Exists(gsdPath));
                // An empty name fails with exactly this one message.
                JObject rejected = await runner.Call<JObject>("MicroWinRemoveGsdFile", "");
                Assert.Equal(new[] { "GSD name is invalid." }, rejected["ErrorMessages"].ToObject<string[]>());
            }
        }

        [Fact]
        public async Task ValidateChecksALoadedGsd()
        {
            WriteGsd(_gsdmlDir, GsdName, true);
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                // Validation takes a GSD name, not a path, so it checks the copy the runner loaded
                // at start.
                Assert.True((bool)(await runner.Call<JObject>("MicroWinValidateGsdFile", GsdName))["IsValid"]);
                JObject rejected = await runner.Call<JObject>("MicroWinValidateGsdFile", "");
                Assert.False((bool)rejected["IsValid"]);
                Assert.Equal(new[] { "GSD name is invalid." }, rejected["ErrorMessages"].ToObject<string[]>());
            }
        }

        [Fact]
        public async Task RefreshLoadsACachedGsdAgain()
        {
            WriteGsd(_gsdmlDir, GsdName, true);
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                // RemoveGsd only unloads the GSD from the catalog; the file and its cache entry
                // stay, which is what lets refresh find it again.
                Assert.True((bool)(await runner.Call<JObject>("RemoveGsd", GsdName))["IsSuccess"]);
                Assert.Null(await runner.Call<string>("GetGSDPath", GsdName));
                // Refresh returns the names it loaded on this call: here the one removed GSD. A
                // later test expects an empty list when nothing is missing.
                Assert.Equal(new[] { GsdName }, await runner.Call<List<string>>("MicroWinRefreshGsds"));
                Assert.NotNull(await runner.Call<string>("GetGSDPath", GsdName));
            }
        }

        [Fact]
        public async Task StartLoadsAndCachesTheFolderAndDropsAGsdThatChangedIntoAnInvalidOne()
        {
            WriteGsd(_gsdmlDir, GsdName, true);
            WriteGsd(_gsdmlDir, OtherGsdName, true);
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                Assert.Equal(2, (await runner.Call<List<JObject>>("MicroWinGetInstalledGsds")).Count);
                Assert.NotNull(await runner.Call<string>("GetGSDPath", OtherGsdName));
            }
            // This is checked after the first runner is disposed, when its cache file holds the
            // second name.
            Assert.Contains(OtherGsdName, CacheFileText());
            // The cached file is overwritten with failing content between runs, so the second run
            // must not load it on the strength of the old cache entry.
            WriteGsd(_gsdmlDir, OtherGsdName, false);
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                JObject installed = Assert.Single(await runner.Call<List<JObject>>("MicroWinGetInstalledGsds"));
                Assert.Equal(GsdName, (string)installed["GsdName"]);
                Assert.NotNull(await runner.Call<string>("GetGSDPath", GsdName));
                Assert.Null(await runner.Call<string>("GetGSDPath", OtherGsdName));
                // Refresh loads nothing: the changed file still fails and the other one is already
                // loaded.
                Assert.Empty(await runner.Call<List<string>>("MicroWinRefreshGsds"));
            }
        }

        [Fact]
        public async Task StartReadsTheInstallDatesFromTheV30InstallLogBehindAnEmptyCacheFile()
        {
            string[] gsdNames = { GsdName, OtherGsdName };
            // The entries are little-endian, as BinaryWriter writes them: an int32 count, then for
            // each GSD its name and its install date text, each as a ushort length followed by
            // ASCII bytes.
            using (MemoryStream entries = new MemoryStream())
            {
                // leaveOpen keeps entries usable after the writer is disposed, which flushes the
                // bytes before their length is read.
                using (BinaryWriter writer = new BinaryWriter(entries, Encoding.ASCII, true))
                {
                    writer.Write(gsdNames.Length);
                    foreach (string gsdName in gsdNames)
                    {
                        WriteGsd(_gsdmlDir, gsdName, true);
                        foreach (string text in new[] { gsdName, "2019-05-08 10:15:00" })
                        {
                            writer.Write((ushort)text.Length);
                            writer.Write(Encoding.ASCII.GetBytes(text));
                        }
                    }
                }
                // An empty cache file, rather than a missing one, is the case under test: the
                // dates must come from the install log.
                File.WriteAllText(Path.Combine(_gsdmlDir, "GSDFileValidCaches.json"), "");
                using (FileStream log = File.Create(Path.Combine(_gsdmlDir, "InstallLog.dat")))
                {
                    // The uncompressed length is written in the machine's byte order. For these
                    // two names it is 4 + (2+33+2+19) + (2+41+2+19) = 124.
                    log.Write(BitConverter.GetBytes((int)entries.Length));
                    using (ZLibStream zlib = new ZLibStream(log, CompressionLevel.Optimal))
                    {
                        // WriteTo copies the whole buffer regardless of position; disposing the
                        // ZLibStream ends the compressed data.
                        entries.WriteTo(zlib);
                    }
                }
            }
            using (RunnerProcess runner = new RunnerProcess(_workDir))
            {
                List<JObject> installed = await runner.Call<List<JObject>>("MicroWinGetInstalledGsds");
                // The listing keeps the log's order, and every entry carries the date text from
                // the log.
                Assert.Equal(gsdNames, installed.Select(x => (string)x["GsdName"]));
                Assert.All(installed, x => Assert.Equal("2019-05-08 10:15:00", (string)x["InstallDateTime"]));
            }
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other test while the
    /// shared template folder exists.
    /// </summary>
    [CollectionDefinition("SmartGSDTemplate", DisableParallelization = true)]
    public class SmartGsdTemplateCollection
    {
    }

    [Collection("SmartGSDTemplate")]
    public class SmartGsdTemplateTests : RunnerTestBase
    {
        [Fact]
        public async Task StartLoadsTrustedTemplatesWithoutListingThem()
        {
            string templateDir = Path.Combine(AppContext.BaseDirectory, "SmartGSDTemplate");
            // The template is written without DeviceID, so loading it shows that templates are
            // taken without the content check.
            string templatePath = GsdFileTests.WriteGsd(templateDir, GsdFileTests.GsdName, false);
            try
            {
                using (RunnerProcess runner = new RunnerProcess(_workDir))
                {
                    // The template is found at its own full path, since it is loaded in place, and
                    // the installed listing leaves it out.
                    Assert.Equal(templatePath, await runner.Call<string>("GetGSDPath", GsdFileTests.GsdName));
                    Assert.Empty(await runner.Call<List<JObject>>("MicroWinGetInstalledGsds"));
                }
            }
            finally
            {
                // The folder is deleted in finally so no later runner picks up the template, even
                // when an assert fails.
                Directory.Delete(templateDir, true);
            }
        }
    }
}
