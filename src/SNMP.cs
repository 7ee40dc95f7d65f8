using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CalroFen
{
    /// <summary>
    /// Minimal SNMPv1 client: one GetRequest or GetNextRequest, one reply.
    /// </summary>
    public class SNMP
    {
        static int requestId = Environment.TickCount;

        /// <summary>
        /// Sends a "get" (GetRequest) or "getnext" (GetNextRequest) for oid to UDP port 161 of agent
        /// and returns the reply in a 1024-byte buffer; throws a SocketException when no reply comes
        /// within two seconds.
        /// </summary>
        public byte[] get(string action, string agent, string community, string oid)
        {
            byte[] packet = new byte[1024];
            List<byte> varBind = Encode(0x06, EncodeOid(oid));
            varBind.AddRange(new byte[] { 0x05, 0x00 });
            List<byte> pdu = new List<byte>();
            // The request id is always a 4-byte INTEGER.
            pdu.AddRange(Encode(0x02, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Interlocked.Increment(ref requestId)))));
            pdu.AddRange(new byte[] { 0x02, 0x01, 0x00, 0x02, 0x01, 0x00 });
            pdu.AddRange(Encode(0x30, Encode(0x30, varBind)));
            List<byte> message = new List<byte> { 0x02, 0x01, 0x00 };
            message.AddRange(Encode(0x04, Encoding.ASCII.GetBytes(community)));
            message.AddRange(Encode(action == "getnext" ? (byte)0xA1 : (byte)0xA0, pdu));
            byte[] sent = Encode(0x30, message).ToArray();

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.ReceiveTimeout = 2000;
                EndPoint endPoint = new IPEndPoint(IPAddress.Parse(agent), 161);
                socket.SendTo(sent, endPoint);
                socket.ReceiveFrom(packet, ref endPoint);
            }
            return packet;
        }

        /// <summary>
        /// A BER type-length-value, with the length in short or long form.
        /// </summary>
        private static List<byte> Encode(byte type, IList<byte> value)
        {
            List<byte> tlv = new List<byte> { type };
            if (value.Count < 0x80)
            {
                tlv.Add((byte)value.Count);
            }
            else
            {
                tlv.AddRange(new byte[] { 0x82, (byte)(value.Count >> 8), (byte)value.Count });
            }
            tlv.AddRange(value);
            return tlv;
        }

        /// <summary>
        /// Object identifier "1.3.6..." in BER: the first two numbers in one byte, each later number
        /// in base 128, high bit set on all but its last byte.
        /// </summary>
        private static byte[] EncodeOid(string oid)
        {
            string[] parts = oid.Split('.');
            List<byte> bytes = new List<byte> { (byte)(40 * int.Parse(parts[0]) + int.Parse(parts[1])) };
            for (int i = 2; i < parts.Length; i++)
            {
                uint number = uint.Parse(parts[i]);
                List<byte> digits = new List<byte> { (byte)(number & 0x7F) };
                for (number >>= 7; number > 0; number >>= 7)
                {
                    digits.Insert(0, (byte)(0x80 | (number & 0x7F)));
                }
                bytes.AddRange(digits);
            }
            return bytes.ToArray();
        }
    }
}
