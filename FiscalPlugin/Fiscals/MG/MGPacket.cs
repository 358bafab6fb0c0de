/*
 * Holds one HTTP exchange with the register. A request carries its PacketType, GET or POST and an
 * optional JSON body, and takes its URI path from a static table built on RequestData. SendRequest
 * builds the reply packet from the HTTP content, copying the request's fields so the caller knows
 * what was answered. The binary ISimplePacket methods throw NotSupportedException.
 */
using System.Collections.Generic;
using FiscalPlugin.PacketInfo;
using System.Net.Http;
using Newtonsoft.Json;

namespace FiscalPlugin.Fiscals.MG
{
    class MGPacket : ISimplePacket
    {
        /// <summary>
        /// Body of a POST request, or the reply text in a reply packet.
        /// </summary>
        public string json;
        public PacketType packetType;
        public HttpRequestType httpRequestType;
        /// <summary>
        /// Static and shared by all packets; PayIO and DoCheque map to the same /cgi/chk path.
        /// </summary>
        public static Dictionary<PacketType, string> packetTypesPathes = new Dictionary<PacketType, string>{
            {PacketType.GetState ,RequestData.state},
            {PacketType.GetDeviceInfo,RequestData.dev_info},
            {PacketType.GetPaymentsTable,RequestData.paymentsTable},
            {PacketType.DoCheque ,RequestData.createCheque},
            {PacketType.DoXreport ,RequestData.doXreport},
            {PacketType.DoZreport ,RequestData.doZreport},
            {PacketType.PayIO ,RequestData.createCheque},
            {PacketType.PaymentsReport ,RequestData.paymentsReport},
            {PacketType.DoShortPeriodReport ,RequestData.doShortPeriodReport},
            {PacketType.DoFullPeriodReport ,RequestData.doFullPeriodReport},
            {PacketType.DoArticleReport ,RequestData.doArticleReport},
            {PacketType.DoZReportCopy ,RequestData.doZReportCopy},
        };
        public string uriPath;//string with url path  if packet is sended


        public MGPacket() { }
        public MGPacket(PacketType packetType, HttpRequestType httpRequestType = HttpRequestType.GET, string jsonString = null)
        {
            this.packetType = packetType;
            // A type missing from the table leaves uriPath null; MGCommandCreator fills {0}/{1}
            // placeholders after construction.
            packetTypesPathes.TryGetValue(packetType, out this.uriPath);
            this.httpRequestType = httpRequestType;
            json = jsonString;
        }

        public MGPacket(HttpContent httpContent,MGPacket sendedPacket)
        {
            // SendRequest has already read this body; HttpClient buffers response content by
            // default, so a second read returns the same text.
            json = httpContent.ReadAsStringAsync().Result;
            packetType = sendedPacket.packetType;
            httpRequestType=sendedPacket.httpRequestType;
            uriPath=sendedPacket.uriPath;
        }

        public override byte[] GetBytes()
        {
            throw new System.NotSupportedException();
        }

        public override T ReadStruct<T>(int commandNumber, int size)
        {
            throw new System.NotSupportedException();
        }
    }
}
