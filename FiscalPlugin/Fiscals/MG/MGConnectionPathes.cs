/*
 * Holds relative HTTP paths for MG device requests; they are private constants, so only code
 * inside this class can use them.
 */
namespace FiscalPlugin.Fiscals.MG
{
    internal static class MGConnectionPathes
    {
        private const string stateRequest = "/cgi/state";
        private const string sumInShiftRequest = "/cgi/rep/pay";
        private const string getChequeById = "/cgi/chk?id=1";
        private const string printZReportRequest = "/cgi/proc/printreport?10";

    }
}
