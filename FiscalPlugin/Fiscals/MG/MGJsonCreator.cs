/*
 * Serializes a cheque or a cash in/out amount into the same DocumentRoot JSON that
 * MGCommandCreator posts, returning only the string.
 */
using FiscalPlugin.Fiscals.MG.MGJsonModels.Request;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Tasks;

namespace FiscalPlugin.Fiscals.MG
{
    static class MGJsonCreator
    {
        public static string GetChequeJson(ChequeTask cheque)
        {
            DocumentRoot root = new DocumentRoot(cheque);
            return JsonConvert.SerializeObject(root);
        }

        public static string GetIOJson(decimal io)
        {
            DocumentRoot root = new DocumentRoot(io);
            return JsonConvert.SerializeObject(root);
        }
    }
}
