// Messages of the licence messaging library (TcpConnectWrap) replacement: the members Restrict reads and writes.
using System;

namespace TcpConnectWrap.Models
{
    public class LicRequest
    {
        public string indentifier { get; set; }
        public string project { get; set; }
        public int? CRMID { get; set; }
        public string RMS { get; set; }
    }

    public class LicAnswer
    {
        public DateTime from { get; set; }
        public DateTime to { get; set; }
        public bool active { get; set; }
        public bool isError { get; set; }
    }

    public class Certificate
    {
        public string openCert { get; set; }
    }

    public class AdditionalLicData
    {
        public Certificate certificate { get; set; }
        public string signature { get; set; }
    }
}
