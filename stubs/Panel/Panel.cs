// Stand-in for the connected fire alarm panel, a device that is not here. It listens on 127.0.0.1 for one
// connection at a time, answers PanelCapability and StartSimulation in the PC protocol, then talks the network
// protocol: a frame holding RmcNO_MORE_MESSAGES every second, the requests typed at it, and a printout of each
// frame received that carries more than RmcNO_MORE_MESSAGES.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Advanced.Communication.Protocol.Advanced;
using Advanced.Message;
using Advanced.Message.Network;
using Advanced.Message.PC;

namespace Advanced.Simulation.Panel
{
    public class Panel
    {
        private const string Usage = "usage: zonetext ZONE | search ZONE START CONDITION forward|backward | pointcv ZONE INDEX | event NODE LOOP ADDRESS SUBADDRESS STATE | quiet | quit";

        private readonly TcpListener listener;
        private readonly byte node = 1;
        private readonly byte userLevel = 3;
        private readonly bool refuse;
        private readonly bool refuseStart;
        private readonly bool canSimulate = true;
        private readonly AdvancedNetworkProtocol network = new AdvancedNetworkProtocol();
        private readonly object sendLock = new object();
        private Stream link;
        private bool inNetworkProtocol;
        private bool heardNetworkFrame;
        private volatile bool quiet;
        private byte transmitSequenceNumber;

        // Each message received in the network protocol, with the node that sent it.
        public readonly List<(byte Node, byte[] Message)> Received = new List<(byte Node, byte[] Message)>();

        public int Port
        {
            get { return ((IPEndPoint) listener.LocalEndpoint).Port; }
        }

        // [--port N] [--node N] [--user-level N] [--refuse] [--refuse-start] [--no-simulate]
        public Panel(params string[] args)
        {
            int port = 5000;
            for (int index = 0; index < args.Length; index++)
            {
                switch (args[index])
                {
                    case "--port":
                        port = int.Parse(args[++index]);
                        break;
                    case "--node":
                        node = byte.Parse(args[++index]);
                        break;
                    case "--user-level":
                        userLevel = byte.Parse(args[++index]);
                        break;
                    case "--refuse":
                        refuse = true;
                        break;
                    case "--refuse-start":
                        refuseStart = true;
                        break;
                    case "--no-simulate":
                        canSimulate = false;
                        break;
                    default:
                        throw new ArgumentException("usage: [--port N] [--node N] [--user-level N] [--refuse] [--refuse-start] [--no-simulate]");
                }
            }

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            new Thread(Tick) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            Panel panel = new Panel(args);
            Console.WriteLine("panel: node {0} listening on 127.0.0.1:{1}", panel.node, panel.Port);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                panel.Type(line);
            }
        }

        // A typed line: a request to send in a frame from this panel's node, or quiet.
        public void Type(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                uint[] numbers = words.Skip(1).Where(word => word != "forward" && word != "backward")
                    .Select(word => Convert.ToUInt32(word, word.StartsWith("0x") ? 16 : 10)).ToArray();
                switch (words.Length == 0 ? "" : words[0] + " " + words.Length)
                {
                    case "zonetext 2":
                        Send(Request(requestMessageId.RmcREQUEST_ZONE_TEXT, Word(numbers[0])));
                        break;
                    case "search 5":
                        Send(Request(requestMessageId.RmcREQUEST_SEARCH_FOR_INDEX, Word(numbers[0]), Word(numbers[1]),
                            BitConverter.GetBytes(numbers[2]), new[] { (byte) (words[4] == "backward" ? SearchDirection.aptBACKWARD : SearchDirection.aptFORWARD), (byte) 0 }));
                        break;
                    case "pointcv 3":
                        Send(Request(requestMessageId.RmcREQUEST_POINT_CV_BY_INDEX, Word(numbers[0]), Word(numbers[1])));
                        break;
                    case "event 6":
                        Send(new byte[] { (byte) networkMessageId.RmcNO_EVENT_REQD, 7 }.Concat(numbers.Select(number => (byte) number)).ToArray());
                        break;
                    case "quiet 1":
                        quiet = true;
                        break;
                    default:
                        Console.WriteLine(Usage);
                        break;
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is OverflowException)
            {
                Console.WriteLine(Usage);
            }
        }

        private static byte[] Word(uint number)
        {
            return new[] { (byte) (number >> 8), (byte) number };
        }

        private static byte[] Request(requestMessageId request, params byte[][] fields)
        {
            byte[] data = fields.SelectMany(field => field).ToArray();
            return new byte[] { (byte) networkMessageId.RmcREQUEST, (byte) (data.Length + 3), (byte) request }.Concat(data).ToArray();
        }

        // A frame from this panel's node holding the message, if any, and RmcNO_MORE_MESSAGES. It is sent once the
        // other side talks the network protocol: until it has switched, a small network frame would pass its PC
        // checksum (the low byte of the sum is the same when the sum is under 256).
        private void Send(byte[] message)
        {
            lock (sendLock)
            {
                byte[] messages = message.Concat(new byte[] { (byte) networkMessageId.RmcNO_MORE_MESSAGES, 2 }).ToArray();
                byte[] header = { (byte) frameType.DtNoE, 0, node, 0, 0, node, transmitSequenceNumber++, (byte) messages.Length };
                if (link != null && heardNetworkFrame)
                {
                    AdvancedProtocol.Write(link, network.AddChecksum(header.Concat(messages).ToArray()));
                }
            }
        }

        private void Tick()
        {
            while (true)
            {
                Thread.Sleep(1000);
                if (!quiet)
                {
                    Send(new byte[0]);
                }
            }
        }

        private void Listen()
        {
            AdvancedPcProtocol pc = new AdvancedPcProtocol();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    lock (sendLock)
                    {
                        link = client.GetStream();
                        inNetworkProtocol = false;
                        heardNetworkFrame = false;
                    }

                    try
                    {
                        byte[] frame;
                        while ((frame = AdvancedProtocol.Read(link)) != null)
                        {
                            if (!inNetworkProtocol && pc.IsValid(frame))
                            {
                                Answer(pc, frame[0]);
                            }
                            else if (inNetworkProtocol && network.IsValid(frame))
                            {
                                heardNetworkFrame = true;
                                Print(frame);
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }

                    lock (sendLock)
                    {
                        link = null;
                    }
                }
            }
        }

        // [status: 0 OK, 1 refused at this user level][user level][value]
        private void Answer(AdvancedPcProtocol pc, byte command)
        {
            byte value = command == PanelCapability.Command ? (byte) (canSimulate ? 1 : 0) : node;
            bool refused = refuse || (refuseStart && command == StartSimulation.Command);
            AdvancedPcMessage answer = new AdvancedPcMessage { Command = command, Data = new byte[] { (byte) (refused ? 1 : 0), userLevel, value } };
            lock (sendLock)
            {
                AdvancedProtocol.Write(link, pc.GetFrame(answer));
                inNetworkProtocol = command == StartSimulation.Command && !refused;
            }
        }

        private void Print(byte[] frame)
        {
            List<byte[]> messages = new List<byte[]>();
            for (int index = 8; index < frame.Length - 2 && frame[index + 1] > 0; index += frame[index + 1])
            {
                messages.Add(frame.Skip(index).Take(frame[index + 1]).ToArray());
            }

            if (messages.Any(message => message[0] != (byte) networkMessageId.RmcNO_MORE_MESSAGES))
            {
                Console.WriteLine("frame type {0} to {1} from station {2} sequence {3} sector {4} node {5} transmit sequence {6}",
                    frame[0], frame[1], frame[2], frame[3], frame[4], frame[5], frame[6]);
                foreach (byte[] message in messages)
                {
                    Console.WriteLine("  {0} {1}", (networkMessageId) message[0], BitConverter.ToString(message).Replace('-', ' '));
                }
            }

            lock (Received)
            {
                Received.AddRange(messages.Select(message => (frame[2], message)));
            }
        }
    }
}
