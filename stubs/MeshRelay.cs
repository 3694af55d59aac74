// Stand-in for the Windows peer network (PNRP and the peer channel): a relay on this
// machine. Every connection first sends one frame: 'L' (it listens) or 'S' (it sends),
// then its mesh (uri and mesh password). Every later frame is written to every
// listening connection of that mesh, the sender's own included.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MeshRelay
{
    public static class Relay
    {
        static Dictionary<string, List<BinaryWriter>> listeners = new Dictionary<string, List<BinaryWriter>>();

        public static void Main(string[] args)
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            server.Start();
            Console.WriteLine("Mesh relay listening on " + server.LocalEndpoint);
            Run(server);
        }

        public static void Run(TcpListener server)
        {
            while (true)
            {
                TcpClient client = server.AcceptTcpClient();
                new Thread(Serve) { IsBackground = true }.Start(client);
            }
        }

        public static byte[] ReadFrame(BinaryReader reader)
        {
            return reader.ReadBytes(reader.ReadInt32());
        }

        public static void WriteFrame(BinaryWriter writer, byte[] frame)
        {
            lock (writer)
            {
                writer.Write(frame.Length);
                writer.Write(frame);
                writer.Flush();
            }
        }

        static void Serve(object o)
        {
            NetworkStream stream = ((TcpClient)o).GetStream();
            BinaryReader reader = new BinaryReader(stream);
            BinaryWriter writer = new BinaryWriter(stream);
            List<BinaryWriter> members = null;
            try
            {
                string hello = Encoding.UTF8.GetString(ReadFrame(reader));
                string mesh = hello.Substring(1);
                lock (listeners)
                {
                    if (!listeners.TryGetValue(mesh, out members)) listeners[mesh] = members = new List<BinaryWriter>();
                    if (hello[0] == 'L') members.Add(writer);
                }
                while (true)
                {
                    byte[] frame = ReadFrame(reader);
                    BinaryWriter[] targets;
                    lock (listeners) targets = members.ToArray();
                    foreach (BinaryWriter target in targets)
                    {
                        try { WriteFrame(target, frame); }
                        catch (IOException) { lock (listeners) members.Remove(target); }
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            if (members != null) lock (listeners) members.Remove(writer);
            stream.Close();
        }
    }
}
