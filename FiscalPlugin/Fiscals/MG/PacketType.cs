/*
 * Lists the HTTP verbs and the kinds of request exchanged with an MG device.
 */
using System;
using FiscalPlugin.PacketInfo;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using static System.String;

namespace FiscalPlugin.Fiscals.MG
{
    public enum HttpRequestType
    {
        GET,
        POST,
        DELETE
    }
    /// <summary>
    /// Values are implicit and start at 0 in declaration order, so reordering the members changes
    /// any stored or compared number.
    /// </summary>
    public enum PacketType
    {
        GetState,
        GetDeviceInfo,
        GetPaymentsTable,
        DoCheque,
        DoXreport,
        DoZreport,
        PayIO,
        PaymentsReport,
        DoFullPeriodReport,
        DoShortPeriodReport,
        DoArticleReport,
        DoZReportCopy,

    }
}
