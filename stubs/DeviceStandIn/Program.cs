// Stand-in for the fiscal cash registers the plug-in drives: one small program that answers each
// model's protocol as the plug-in's own code reads it, keeps the little state its answers need and
// prints every command it gets. It is not a device and fiscalises nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceStandIn
{
    public static class Program
    {
        const string Usage =
            "usage: DeviceStandIn.exe maria-tcp <port>      Maria TCP/IP on 127.0.0.1:<port>\n" +
            "       DeviceStandIn.exe maria-com <device>    Maria 304T on the device end of a pseudo-terminal pair\n" +
            "       DeviceStandIn.exe mg-http <port>        MG N707TS, HTTP on 127.0.0.1:<port>\n" +
            "       DeviceStandIn.exe mini-com <device>     Mini on the device end of a pseudo-terminal pair\n" +
            "       DeviceStandIn.exe krypton-com <device>  Krypton on the device end of a pseudo-terminal pair\n" +
            "       DeviceStandIn.exe exellio-com <device>  Exellio on the device end of a pseudo-terminal pair";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            switch (args[0])
            {
                case "maria-tcp":
                    var maria = new MariaDevice();
                    var listener = ServeTcp(int.Parse(args[1]), stream => maria.Serve(stream, stream, false));
                    Console.WriteLine($"Maria TCP/IP stand-in listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
                    break;
                case "maria-com":
                    Console.WriteLine($"Maria 304T stand-in on {args[1]}");
                    ServeTty(args[1], (input, output) => new MariaDevice().Serve(input, output, true));
                    break;
                case "mini-com":
                    Console.WriteLine($"Mini stand-in on {args[1]}");
                    ServeTty(args[1], new MiniDevice().Serve);
                    break;
                case "krypton-com":
                    Console.WriteLine($"Krypton stand-in on {args[1]}");
                    ServeTty(args[1], new KryptonDevice().Serve);
                    break;
                case "exellio-com":
                    Console.WriteLine($"Exellio stand-in on {args[1]}");
                    ServeTty(args[1], new ExellioDevice().Serve);
                    break;
                case "mg-http":
                    new MgDevice().Listen(int.Parse(args[1]));
                    Console.WriteLine($"MG N707TS stand-in listening on http://127.0.0.1:{args[1]}/");
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Accepts loopback connections one after another and serves each on its own thread.</summary>
        public static TcpListener ServeTcp(int port, Action<NetworkStream> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() =>
                    {
                        using (client)
                        {
                            try { serve(client.GetStream()); }
                            catch (IOException) { }
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>Reads frames that begin with the start byte and end where frameEnds says, and writes back what answer makes of each.</summary>
        public static void ServeFrames(Stream input, Stream output, byte start, Func<List<byte>, bool> frameEnds, Func<byte[], byte[]> answer)
        {
            var frame = new List<byte>();
            int b;
            while ((b = input.ReadByte()) != -1)
            {
                if (frame.Count == 0 && b != start)
                    continue;
                frame.Add((byte)b);
                if (!frameEnds(frame))
                    continue;
                var reply = answer(frame.ToArray());
                frame.Clear();
                output.Write(reply, 0, reply.Length);
                output.Flush();
            }
        }

        /// <summary>Serves the device end of a pseudo-terminal, read and written through separate unbuffered streams.</summary>
        public static Thread ServeTty(string path, Action<Stream, Stream> serve)
        {
            var thread = new Thread(() =>
            {
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                using (var output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                    serve(input, output);
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }
    }
}
