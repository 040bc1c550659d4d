// Replacement for PNConfigLib's project object of STEP 7-MicroWIN SMART, which can't be had: MWPNRunner registers it as an RPC target and calls none of its members.
namespace PNConfigLib.MicroWin.MWPNProject
{
    public class MWPNProject
    {
    }
}
