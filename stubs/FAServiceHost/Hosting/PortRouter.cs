// Stand-in for the FAService host: shares one port among its services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FAServiceHost.Hosting
{
    /// <summary>
    /// Mono's net.tcp listener binds a socket of its own for every endpoint address, so two
    /// services cannot listen on one port. Each service listens on a private loopback port; this
    /// router accepts the connections on the public port, reads the net.tcp preamble up to its via
    /// record (net.tcp://host:port/service name), and relays the connection to that service.
    /// </summary>
    public sealed class PortRouter
    {
        private readonly TcpListener mListener;
        private readonly Dictionary<string, int> mPorts;

        public PortRouter(IPAddress address, int port, Dictionary<string, int> privatePorts)
        {
            mListener = new TcpListener(address, port);
            mPorts = privatePorts;
        }

        /// <summary>
        /// A free loopback port.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            mListener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = mListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Route(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Reads the version, mode and via records, connects to the service the via names, sends
        /// it what was read and relays both ways until either side closes.
        /// </summary>
        private void Route(TcpClient client)
        {
            TcpClient service = null;
            try
            {
                NetworkStream stream = client.GetStream();
                MemoryStream read = new MemoryStream();
                Func<int> next = () =>
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                    {
                        throw new EndOfStreamException();
                    }
                    read.WriteByte((byte)b);
                    return b;
                };
                for (int i = 0; i < 5; i++)
                {
                    next();
                }
                if (next() != 0x02)
                {
                    throw new InvalidDataException("No via record");
                }
                int length = 0;
                for (int shift = 0; ; shift += 7)
                {
                    int b = next();
                    length |= (b & 0x7F) << shift;
                    if ((b & 0x80) == 0)
                    {
                        break;
                    }
                }
                byte[] via = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    via[i] = (byte)next();
                }
                string name = new Uri(Encoding.UTF8.GetString(via)).AbsolutePath.Trim('/');
                int port;
                if (!mPorts.TryGetValue(name, out port))
                {
                    throw new InvalidDataException("No service " + name);
                }
                service = new TcpClient();
                service.NoDelay = true;
                client.NoDelay = true;
                service.Connect(IPAddress.Loopback, port);
                NetworkStream serviceStream = service.GetStream();
                read.WriteTo(serviceStream);
                new Thread(() => Relay(serviceStream, stream, client, service)) { IsBackground = true }.Start();
                Relay(stream, serviceStream, client, service);
            }
            catch (Exception)
            {
                client.Close();
                if (service != null)
                {
                    service.Close();
                }
            }
        }

        private static void Relay(Stream from, Stream to, TcpClient first, TcpClient second)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int count;
                while ((count = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, count);
                }
            }
            catch (Exception)
            {
            }
            first.Close();
            second.Close();
        }
    }
}
