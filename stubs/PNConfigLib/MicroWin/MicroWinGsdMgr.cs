// Replacement for the GSD manager of PNConfigLib (STEP 7-MicroWIN SMART), which can't be had: GSDML naming and schema checks, and loading GSD files into the catalog.
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using PNConfigLib.MicroWin.GSD.DeviceCatalog;

namespace PNConfigLib.MicroWin
{
    public class MicroWinGsdMgr
    {
        public const string DefaulLanguage = "zh";

        private static readonly Regex _gsdFileNamePattern = new Regex(@"^GSDML-V\d+\.\d+-[^-]+-[^-]+-\d{8}(-\d{6})?\.xml$", RegexOptions.IgnoreCase);

        private static readonly XmlSchemaSet _gsdSchemas = LoadGsdSchemas();

        public static MicroWinGsdMgr Instance { get; } = new MicroWinGsdMgr();

        public GsdQuery GsdQuery { get; } = new GsdQuery();

        public static bool IsValidGsdFileName(string? gsdName)
        {
            return !string.IsNullOrEmpty(gsdName) && _gsdFileNamePattern.IsMatch(gsdName);
        }

        public static List<string> GetDirectoryAllGsdFiles(string gsdDir)
        {
            if (!Directory.Exists(gsdDir))
            {
                return new List<string>();
            }
            return Directory.GetFiles(gsdDir).Where(x => IsValidGsdFileName(Path.GetFileName(x))).ToList();
        }

        public List<string> InitializeGsds(IEnumerable<string> gsdPaths, HashSet<string> trustedGsdNames, string language)
        {
            List<string> loadedGsdPaths = new List<string>();
            foreach (string gsdPath in gsdPaths)
            {
                bool trusted = trustedGsdNames.Contains(Path.GetFileName(gsdPath));
                if ((trusted || CheckGsdFile(gsdPath, new List<string>())) && GsdQuery.LoadGsd(gsdPath))
                {
                    loadedGsdPaths.Add(gsdPath);
                }
            }
            return loadedGsdPaths;
        }

        public List<string> InitializeGsdsFromDirectory(string gsdDir, HashSet<string> trustedGsdNames, string language)
        {
            return InitializeGsds(GetDirectoryAllGsdFiles(gsdDir), trustedGsdNames, language);
        }

        public static bool ValidateGsdFileByXsd(string gsdName, ref List<string> errorMessages)
        {
            string? gsdPath = Instance.GsdQuery.GetGSDPath(gsdName);
            if (gsdPath == null)
            {
                errorMessages.Add($"GSD {gsdName} not found.");
                return false;
            }
            return CheckGsdFile(gsdPath, errorMessages);
        }

        internal static bool CheckGsdFile(string gsdPath, List<string> errorMessages)
        {
            if (!File.Exists(gsdPath))
            {
                errorMessages.Add($"GSD file {gsdPath} does not exist.");
                return false;
            }
            if (!IsValidGsdFileName(Path.GetFileName(gsdPath)))
            {
                errorMessages.Add($"{Path.GetFileName(gsdPath)} is not a GSDML file name.");
                return false;
            }
            int errorCount = errorMessages.Count;
            try
            {
                XDocument document = XDocument.Load(gsdPath, LoadOptions.SetLineInfo);
                if (!_gsdSchemas.GlobalElements.Contains(new XmlQualifiedName(document.Root.Name.LocalName, document.Root.Name.NamespaceName)))
                {
                    errorMessages.Add($"Line {((IXmlLineInfo)document.Root).LineNumber}: The root element '{document.Root.Name}' is not a GSDML profile.");
                }
                document.Validate(_gsdSchemas, (sender, e) => errorMessages.Add($"Line {e.Exception.LineNumber}: {e.Message}"));
            }
            catch (XmlException ex)
            {
                errorMessages.Add(ex.Message);
            }
            return errorMessages.Count == errorCount;
        }

        private static XmlSchemaSet LoadGsdSchemas()
        {
            XmlSchemaSet schemas = new XmlSchemaSet();
            using (Stream stream = typeof(MicroWinGsdMgr).Assembly.GetManifestResourceStream("PNConfigLib.GSDML.xsd"))
            {
                schemas.Add(XmlSchema.Read(stream, null));
            }
            schemas.Compile();
            return schemas;
        }
    }
}
