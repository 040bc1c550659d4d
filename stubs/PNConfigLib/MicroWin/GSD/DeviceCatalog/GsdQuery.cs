// Replacement for the GSD device catalog of PNConfigLib (STEP 7-MicroWIN SMART), which can't be had: it holds the loaded GSD files by name.
namespace PNConfigLib.MicroWin.GSD.DeviceCatalog
{
    public class GsdQuery
    {
        private readonly Dictionary<string, string> _gsdPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string? GetGSDPath(string gsdName)
        {
            return _gsdPaths.TryGetValue(gsdName, out string? gsdPath) ? gsdPath : null;
        }

        public GsdImportResult ImportGSD(string gsdPath)
        {
            GsdImportResult result = new GsdImportResult()
            {
                GsdPath = gsdPath,
                GsdName = Path.GetFileName(gsdPath),
                ErrorMessages = new List<string>()
            };
            result.IsValid = MicroWinGsdMgr.CheckGsdFile(gsdPath, result.ErrorMessages);
            if (result.IsValid)
            {
                result.IsSuccess = LoadGsd(gsdPath);
                if (!result.IsSuccess)
                {
                    result.ErrorMessages.Add($"A GSD named {result.GsdName} is already loaded.");
                }
            }
            return result;
        }

        public GsdRemoveResult RemoveGsd(string gsdName)
        {
            GsdRemoveResult result = new GsdRemoveResult()
            {
                IsSuccess = _gsdPaths.Remove(gsdName),
                ErrorMessages = new List<string>()
            };
            if (!result.IsSuccess)
            {
                result.ErrorMessages.Add($"No GSD named {gsdName} is loaded.");
            }
            return result;
        }

        internal bool LoadGsd(string gsdPath)
        {
            return _gsdPaths.TryAdd(Path.GetFileName(gsdPath), gsdPath);
        }
    }
}
