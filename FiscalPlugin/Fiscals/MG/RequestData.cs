namespace FiscalPlugin.Fiscals.MG
{
    /// <summary>
    /// Only static fields, so instances carry no data; the fields are mutable and shared across the
    /// process.
    /// </summary>
    public struct RequestData
    {
        public static string state = "cgi/state/";
        public static string paymentsTable = "cgi/tbl/Pay";//Pay#param=1 
        #region not used
        public static string dev_info = "/cgi/dev_info";//Get info about device(like a model type)
        public static string scr = "/cgi/scr";//Get Screen info
        public static string desc = "/desc";//params: Num - position number @ Get 13
        public static string check_by_id = "/cgi/chk?id={1}";//id - Check index | FileName – Check name for ram (anything if using in device, params: kind, start, end
        #endregion

        public static string createCheque = "/cgi/chk";
        /// <summary>
        /// The query number picks the report: 0 prints Z, 10 X and 20 articles.
        /// </summary>
        public static string doZreport = "/cgi/proc/printreport?0";
        public static string doXreport = "/cgi/proc/printreport?10";
        public static string paymentsReport = "/cgi/rep/pay";
        public static string doFullPeriodReport = "/cgi/proc/printfmreport?1&{0}&{1}";//1 - ByDate, {0} - с даты {1} - по дату
        public static string doShortPeriodReport = "/cgi/proc/printfmreport?3&{0}&{1}";//3 - Short, {0} - с даты {1} - по дату
        public static string doArticleReport = "/cgi/proc/printreport?20";
        /// <summary>
        /// {0} is the only placeholder filled in this path.
        /// </summary>
        public static string doZReportCopy = "/cgi/proc/printmmcjrn?{0}&0&0";

    }
}
