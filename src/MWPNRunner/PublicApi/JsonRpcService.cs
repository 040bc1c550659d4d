/*
 * Hosts the JSON-RPC endpoint as a background service. On start it brings the GSD hash cache in
 * line with the install directory and loads the template GSD files, then registers four RPC
 * targets and starts listening. Connection and host are tied both ways: a client disconnect stops
 * the application, and application stopping disposes the connection. GSD loading finishes before
 * StartListening, so requests are only handled once the catalog is populated.
 */
using StreamJsonRpc;
using PNConfigLib.MicroWin.MWPNProject;
using Microsoft.VisualStudio.Threading;
using PNConfigLib.MicroWin.GSD;
using PNConfigLib.MicroWin.GSD.DeviceCatalog;
using PNConfigLib.MicroWin;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;

namespace MWPNRunner
{
    public class JsonRpcService : BackgroundService
    {
        private readonly JsonRpc _jsonRpc;
        private readonly MWPNProject _mwPNProject;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly IServiceProvider _serviceProvider;

        public JsonRpcService(JsonRpc jsonRpc, MWPNProject mwPNProject, IHostApplicationLifetime hostApplicationLifetime, IServiceProvider serviceProvider)
        {
            _jsonRpc = jsonRpc;
            _mwPNProject = mwPNProject;
            _hostApplicationLifetime = hostApplicationLifetime;
            _serviceProvider = serviceProvider;
            // Lets StreamJsonRpc accept target changes after StartListening instead of throwing.
            _jsonRpc.AllowModificationWhileListening = true;
            // A client disconnect stops the whole host, so the runner lives only as long as its
            // connection.
            _jsonRpc.Disconnected += (sender, e) =>
            {
                _hostApplicationLifetime.StopApplication();
            };
            // Disposing on ApplicationStopping closes the connection whatever caused the stop,
            // including the Exit RPC; the IsDisposed check prevents a second dispose.
            _hostApplicationLifetime.ApplicationStopping.Register(() =>
            {
                if (!_jsonRpc.IsDisposed)
                {
                    _jsonRpc.Dispose();
                }
            });
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. The service stays up because
        /// StreamJsonRpc reads the connection on its own once listening, not because this method
        /// waits.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Exceptions from GSD loading are ignored so the RPC targets are still registered; a
            // throw from the first directory also skips the template directory.
            try
            {
                string gsdInstallDir = MicroWinGsdFilesManager.GetGSDInstallPath();                
                if (!string.IsNullOrEmpty(gsdInstallDir))
                {
                    InitializeGsdServiceFromDir(gsdInstallDir);
                }
                string smartGSDTemplateDir = MicroWinGsdFilesManager.GetSmartTemplateGSDPath();
                if (!string.IsNullOrEmpty(smartGSDTemplateDir))
                {
                    InitializeSmartGsdTemplateFromDir(smartGSDTemplateDir);
                }
            }
            catch (Exception)
            {
            }
            // The other targets are the shared project, the singleton manager's GsdQuery, and a
            // new MicroWinGsdFilesManager whose cache list is static and therefore shared.
            _jsonRpc.AddLocalRpcTarget(_serviceProvider.GetRequiredService<ProgramApiProxy>());
            _jsonRpc.AddLocalRpcTarget(_mwPNProject);
            _jsonRpc.AddLocalRpcTarget(MicroWinGsdMgr.Instance.GsdQuery);
            _jsonRpc.AddLocalRpcTarget(new MicroWinGsdFilesManager());
            _jsonRpc.StartListening();
            return Task.CompletedTask;
        }

        /// <summary>
        /// A cached entry is dropped when its file is gone from the directory or its MD5 changed;
        /// an entry whose hash can't be recomputed is kept. Remaining names go to
        /// InitializeGsdsFromDirectory as a set. Each returned path without an entry gets a freshly
        /// hashed one, and the list is written back.
        /// </summary>
        private void InitializeGsdServiceFromDir(string gsdInstallDir)
        {
            RunnerArgs runnerArgs = _serviceProvider.GetRequiredService<IOptions<RunnerArgs>>().Value;
            // ToList copies the loaded list, so the removals below leave the static
            // GSDFileValidCaches untouched for WriteValidGsdCaches to compare against.
            List<GSDFileValidCache>?  gsdFileCaches = MicroWinGsdFilesManager.InitializeGsdValidCachFromFile()?.ToList();
            if (gsdFileCaches != null && gsdFileCaches.Count > 0)
            {
                HashSet<string> gsdFileNames = MicroWinGsdMgr.GetDirectoryAllGsdFiles(gsdInstallDir).Select(x => Path.GetFileName(x)).ToHashSet();
                HashSet<string> delGsdNames = new HashSet<string>();
                foreach (var gsdCache in gsdFileCaches)
                {
                    if (!gsdFileNames.Contains(gsdCache.GsdName))
                    {
                        delGsdNames.Add(gsdCache.GsdName);
                        continue;
                    }
                    GSDFileValidCache newHashValueCache = MicroWinGsdFilesManager.CalcGsdFileHashValue(gsdCache.FilePath);
                    if (newHashValueCache == null)
                    {
                        continue;
                    }
                    // Example: cached A.xml with hash 1A-2B-… whose file now hashes to 3C-… is
                    // dropped. A.xml is then absent from cachedGsdNames and receives a new entry
                    // below if it is returned.
                    if (gsdCache.HashValueString != newHashValueCache.HashValueString)
                    {
                        delGsdNames.Add(gsdCache.GsdName);
                    }
                }
                if (delGsdNames.Count > 0)
                {
                    gsdFileCaches.RemoveAll(x => delGsdNames.Contains(x.GsdName));
                }
            }
            Dictionary<string, GSDFileValidCache> cachesDic = gsdFileCaches?.ToDictionary(x => x.GsdName, x => x) ?? new Dictionary<string, GSDFileValidCache>();
            HashSet<string> cachedGsdNames = gsdFileCaches?.Select(x => x.GsdName).ToHashSet() ?? new HashSet<string>();
            // Language falls back to "zh" when the options value is null.
            List<string> gsds = MicroWinGsdMgr.Instance.InitializeGsdsFromDirectory(gsdInstallDir, cachedGsdNames, runnerArgs?.Language ?? "zh");
            foreach (string gsd in gsds)
            {
                string gsdName = Path.GetFileName(gsd);
                if (!cachesDic.TryGetValue(gsdName, out _))
                {
                    GSDFileValidCache? hashCache = MicroWinGsdFilesManager.CalcGsdFileHashValue(gsd);
                    cachesDic.Add(gsdName, hashCache);
                }
            }
            // If the list serializes the same as the loaded cache, the file is not rewritten.
            MicroWinGsdFilesManager.WriteValidGsdCaches(cachesDic.Values.ToList());

        }

        /// <summary>
        /// Passes the name of every GSD file in the template directory to
        /// InitializeGsdsFromDirectory; the returned list is discarded and the hash cache is not
        /// touched.
        /// </summary>
        private void InitializeSmartGsdTemplateFromDir(string smartGSDTemplateDir)
        {
            RunnerArgs runnerArgs = _serviceProvider.GetRequiredService<IOptions<RunnerArgs>>().Value;
            HashSet<string> skipInitGsdNames = new HashSet<string>();
            foreach (var gsdFile in MicroWinGsdMgr.GetDirectoryAllGsdFiles(smartGSDTemplateDir).Select(x => Path.GetFileName(x)).ToHashSet())
            {
                skipInitGsdNames.Add(gsdFile);
            }
            MicroWinGsdMgr.Instance.InitializeGsdsFromDirectory(smartGSDTemplateDir, skipInitGsdNames, runnerArgs?.Language ?? "zh");
        }
    }
}
