/*
 * Defines the runner's options and the RPC target for process-level calls: assembly details,
 * version, language, shutdown, and two methods that echo structs back. RunnerArgs is bound through
 * IOptions. Exit stops the host, which makes JsonRpcService dispose the connection.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System.Reflection;
using PNConfigLib.MicroWin.GSD.DeviceCatalog;
using PNConfigLib.MicroWin.GSD;
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using StreamJsonRpc;
using PNConfigLib.MicroWin;
using PNConfigLib.MicroWin.MWPNProject;
using Microsoft.VisualStudio.Threading;

namespace MWPNRunner
{
    /// <summary>
    /// Language defaults to "zh" and is read both here and by JsonRpcService when loading GSD
    /// files.
    /// </summary>
    public class RunnerArgs
    {
        public string Language { get; set; } = "zh";
        public string ConfigFilePath { get; set; } = "config.json";
    }

    public class ProgramApiProxy
    {
        private readonly RunnerArgs _runnerArgs;
        private readonly IConfiguration _configuration;
        private readonly IServiceProvider _serviceProvider;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;

        public ProgramApiProxy(IOptions<RunnerArgs> runnerArgs, IConfiguration configuration, IServiceProvider serviceProvider, IHostApplicationLifetime hostApplicationLifetime)
        {
            _runnerArgs = runnerArgs.Value;
            _configuration = configuration;
            _serviceProvider = serviceProvider;
            _hostApplicationLifetime = hostApplicationLifetime;

        }

        /// <summary>
        /// A value is null when the assembly lacks that attribute. Authors takes the Value of an
        /// AssemblyMetadataAttribute whatever its key.
        /// </summary>
        [JsonRpcMethod("GetAssemblyInfo")]
        public Dictionary<string, string> GetAssemblyInfo()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return new Dictionary<string, string>
            {
                { "Version", assembly.GetName().Version.ToString() },
                { "Company", assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company },
                { "Copyright", assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright },
                { "Description", assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description },
                { "Authors", assembly.GetCustomAttribute<AssemblyMetadataAttribute>()?.Value },
            };
        }

        /// <summary>
        /// StreamJsonRpc exposes public methods without JsonRpcMethod under their own names.
        /// </summary>
        public string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string GetLanguage()
        {
            return _runnerArgs.Language;
        }

        [JsonRpcMethod("Exit")]
        public void Exit()
        {
            // Stopping the host raises ApplicationStopping, which JsonRpcService uses to dispose
            // the connection.
            _hostApplicationLifetime.StopApplication();
        }

        public struct InnerStruct
        {
            public int InnerInt;
            public string InnerString;
            public bool InnerBool;
            public double InnerDouble;
            public float InnerFloat;
        }

        public struct TestStruct
        {
            public int TestInt;
            public string TestString;
            public bool TestBool;
            public double TestDouble;
            public float TestFloat;
            public InnerStruct InnerStruct;
        }

        /// <summary>
        /// Copies every argument into both the outer struct and its nested InnerStruct, so a client
        /// can compare each primitive it sent with what comes back after serialization.
        /// </summary>
        public TestStruct RunTest(int tint, string tstring, bool tbool, double tdouble, float tfloat)
        {
            return new TestStruct
            {
                TestInt = tint,
                TestString = tstring,
                TestBool = tbool,
                TestDouble = tdouble,
                TestFloat = tfloat,
                InnerStruct = new InnerStruct
                {
                    InnerInt = tint,
                    InnerString = tstring,
                    InnerBool = tbool,
                    InnerDouble = tdouble,
                    InnerFloat = tfloat,
                }
            };
        }

        /// <summary>
        /// A count of zero or less returns null, not an empty list. Otherwise it returns count
        /// field-by-field copies; count 3 gives three equal elements that share the same string
        /// references.
        /// </summary>
        public List<TestStruct> TestStructArray(TestStruct testStruct, int count)
        {
            if (count <= 0)
            {
                return null;
            }
            List<TestStruct> result = new List<TestStruct>(count);
            for (int i = 0; i < count; i++)
            {
                result.Add(new TestStruct
                {
                    TestInt = testStruct.TestInt,
                    TestString = testStruct.TestString,
                    TestBool = testStruct.TestBool,
                    TestDouble = testStruct.TestDouble,
                    TestFloat = testStruct.TestFloat,
                    InnerStruct = new InnerStruct
                    {
                        InnerInt = testStruct.InnerStruct.InnerInt,
                        InnerString = testStruct.InnerStruct.InnerString,
                        InnerBool = testStruct.InnerStruct.InnerBool,
                        InnerDouble = testStruct.InnerStruct.InnerDouble,
                        InnerFloat = testStruct.InnerStruct.InnerFloat,
                    }
                });
            }
            return result;
        }

    }
}
