// Replacement for the GSD results of PNConfigLib (STEP 7-MicroWIN SMART), which can't be had: the members that MWPNRunner reads and sends over JSON-RPC.
namespace PNConfigLib.MicroWin.GSD
{
    public class GsdImportResult
    {
        public string GsdPath { get; set; }
        public string GsdName { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsValid { get; set; }
        public List<string> ErrorMessages { get; set; }
    }

    public class GsdRemoveResult
    {
        public bool IsSuccess { get; set; }
        public List<string> ErrorMessages { get; set; }
    }

    public class GsdValidateResult
    {
        public bool IsValid { get; set; }
        public List<string> ErrorMessages { get; set; }
    }
}
