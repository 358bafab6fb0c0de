/*
 * Wraps one connection to the fiscal device chosen by FiscalConfig: a serial port, a raw TCP
 * client, or an HTTP client with digest credentials. Open, Close, Reconnect and IsOpen branch on
 * connectionType, and only the fields for that type are set up. Serial and TCP connections are
 * opened by Open, while the HTTP client needs no opening and only has pending requests cancelled
 * on close or reconnect. Dispose releases whichever objects exist.
 */
using System;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Sockets;

namespace FiscalPlugin
{
    public class ConnectionPort : IDisposable
    {
        /// <summary>
        /// Fixed at construction; every method below branches on it.
        /// </summary>
        public ConnectionType connectionType;
        public SerialPort comPort;
        public TcpClient tcpClient;
        public HttpClient httpClient;
        public string ip;
        int tcpPort;

        public ConnectionPort(FiscalConfig config)
        {
            this.connectionType = config.connectionType;

            if (config.connectionType == ConnectionType.COM)
            {
                comPort = new System.IO.Ports.SerialPort();
                comPort.BaudRate = config.baudRate;
                comPort.PortName = config.portName;
                // These 3000 ms limits apply to each serial read and write, after which SerialPort
                // throws TimeoutException.
                comPort.ReadTimeout = 3000;
                comPort.WriteTimeout = 3000;
            }
            else if (config.connectionType == ConnectionType.HTTP)
            {
                this.ip = config.ipAddress;

                // This is a process-wide ServicePointManager setting, not one tied to this client.
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.CredentialCache credentialCache = new System.Net.CredentialCache();
                // Digest credentials are registered for the device root URL. PreAuthenticate lets
                // the handler send them on later requests without waiting for a new challenge each
                // time.
                credentialCache.Add(new System.Uri("http://" + ip + "/"), "Digest", new System.Net.NetworkCredential(Fiscals.MG.MG.username, Fiscals.MG.MG.password, "/"));
                HttpClientHandler httpClientHandler = new HttpClientHandler()
                {
                    Credentials = credentialCache,
                    PreAuthenticate = true,
                };
                httpClient = new HttpClient(httpClientHandler)
                {
                    BaseAddress = new System.Uri("http://" + ip),
                };
            }
            else
            {
                // The TCP client is created here but not connected; Open replaces it and connects.
                tcpClient = new TcpClient();
                this.tcpPort = config.ethernetPort;
                this.ip = config.ipAddress;
            }
        }

        public void Open()
        {
            if (connectionType == ConnectionType.COM)
            {
                if (comPort != null && !comPort.IsOpen)
                {
                    comPort.Open();
                    Logger.GetLogger().Info(string.Format("Success open port {0}, {1}", comPort.PortName, comPort.BaudRate));
                }
            }
            else if (connectionType != ConnectionType.HTTP)
            {
                // Any previous client is closed and replaced, so Open on TCP always makes a fresh
                // connection even if one is already up.
                tcpClient?.Close();
                tcpClient = new TcpClient();
                tcpClient.Connect(this.ip, this.tcpPort);
                Logger.GetLogger().Info(string.Format("Success open port {0}, {1}", this.ip, this.tcpPort));
            }
        }

        public void Close()
        {
            if (connectionType == ConnectionType.COM)
            {
                if (comPort != null)
                {
                    comPort.Close();
                    Logger.GetLogger().Info(string.Format("Success close port {0}, {1}", comPort.PortName, comPort.BaudRate));
                }
            }
            else if (connectionType == ConnectionType.HTTP)
            {
                // The HttpClient itself stays usable; only requests in flight are cancelled.
                httpClient.CancelPendingRequests();
                Logger.GetLogger().Info(string.Format("Success close connection {0}, {1}", this.ip, this.tcpPort));
            }
            else
            {
                if (tcpClient != null)
                {
                    if (tcpClient.Connected)
                    {
                        NetworkStream clientStream = tcpClient.GetStream();
                        if (clientStream != null)
                        {
                            clientStream.Close();
                        }
                    }

                    tcpClient.Close();
                    // Cleared so that IsOpen reports false until Open or Reconnect creates a new
                    // client.
                    tcpClient = null;
                }
                Logger.GetLogger().Info(string.Format("Success close port {0}, {1}", this.ip, this.tcpPort));
            }
        }

        public void Reconnect()
        {
            if (connectionType == ConnectionType.COM)
            {
                Logger.GetLogger().Info(string.Format("Reconnect port {0}, {1}", comPort.PortName, comPort.BaudRate));
                if (comPort != null)
                {
                    if (comPort.IsOpen)
                    {
                        comPort.Close();
                        Logger.GetLogger().Info(string.Format("Success close port {0}, {1}", comPort.PortName, comPort.BaudRate));
                    }

                    comPort.Open();

                    Logger.GetLogger().Info(string.Format("Success open port {0}, {1}", comPort.PortName, comPort.BaudRate));
                }
            }
            else if (connectionType == ConnectionType.HTTP)
            {
                Logger.GetLogger().Info(string.Format("Reconnect HTTP port {0}, {1}", this.ip, this.tcpPort));
                httpClient.CancelPendingRequests();
            }
            else
            {
                Logger.GetLogger().Info(string.Format("Reconnect TCP port {0}, {1}", this.ip, this.tcpPort));
                // Close nulls tcpClient, so a new client is created before connecting.
                Close();
                tcpClient = new TcpClient();
                tcpClient.Connect(this.ip, this.tcpPort);
            }
        }

        public bool IsOpen()
        {
            if (connectionType == ConnectionType.COM)
            {
                Logger.GetLogger().Info(string.Format("Port is open: {0}", comPort.IsOpen));
                return comPort.IsOpen;
            }
            else if (connectionType == ConnectionType.HTTP)
            {
                // HTTP always reports open; no connection state is checked.
                return true;
            }
            else
            {
                // Socket.Connected reflects the state as of the last send or receive, so a peer
                // that has dropped may still show as connected.
                return tcpClient != null && tcpClient.Client.Connected;
            }
        }

        public void Dispose()
        {
            // The serial port is closed and disposed directly. A TCP client goes through Close,
            // which also nulls tcpClient.
            if (comPort != null)
            {
                comPort.Close();
                comPort.Dispose();
            }

            if (tcpClient != null)
            {
                Close();
            }

            if (httpClient != null)
            {
                httpClient.Dispose();
            }
        }
    }
}
