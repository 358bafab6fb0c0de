/*
 * Derives the connection parameters for the chosen fiscal model from the stored settings. It fills
 * either the serial fields or the network fields and leaves the rest at their defaults.
 */
using System;
using System.Linq;

namespace FiscalPlugin
{
    /// <summary>
    /// Класс для описания конфигурации фискальника берет свойства из модели фискала
    /// </summary>
    public class  FiscalConfig
    {
        public FiscalConfig(FiscalCashRegisterSettings settings)
        {
            // This is null when no model is flagged; its Label is read only on the IP path.
            var choosedFiscal = settings.FiscalType.Values.FirstOrDefault(x => x.IsDefault);
            if(settings.ConnectionType.Values.First(x => x.IsDefault).Name  == "COM")
            {
                // A COM value of 3 gives the port name "COM3", and the baud rate is parsed from
                // the chosen value's Name, for example "115200".
                portName = "COM" + (Convert.ToInt32(settings.COM.Value)).ToString();
                baudRate = Convert.ToInt32(settings.BaudRate.Values.First(i => i.IsDefault).Name);
                return;
            }
            // An IP link uses HTTP only when the chosen model's label equals the MG model's name.
            // Every other non-COM choice falls through to ETHERNET with the same address and port.
            if ( settings.ConnectionType.Values.First(x => x.IsDefault).Name == "IP" && choosedFiscal.Label == global::FiscalPlugin.Fiscals.MG.MG.fiscalName)
            {
                connectionType = ConnectionType.HTTP;
                ipAddress =  settings.ipAddress.Value;
                ethernetPort = Convert.ToInt32(settings.ipPort.Value);
                return;
            }
            connectionType = ConnectionType.ETHERNET;
            ipAddress = settings.ipAddress.Value;
            ethernetPort = Convert.ToInt32(settings.ipPort.Value);
        }
        public ConnectionType connectionType { get; set; }
        public string portName  { get; set; }
        public int baudRate { get; set; } 
        public string ipAddress { get; set; } 
        public int ethernetPort { get; set; } 

    }
}
