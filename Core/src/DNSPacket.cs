using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Core
{
    /// <summary>
    /// A plain DNS query (RFC 1035): a 12-byte header with a random ID and one question of class IN.
    /// ARCOUNT stays 0 so that SimpleEDNSPacket and EDNSPacket can append an OPT record and count it.
    /// The reply is handed in with SetReceivePacket and read with PacketExplode.
    /// </summary>
    public class DNSPacket
    {
        private static readonly Random s_random = new Random();

        protected byte[] m_bPacket = new byte[0];
        protected byte[] m_bReceivedBytes = new byte[0];

        /// <summary>
        /// Builds the query for name (trailing dot optional) and type. recursive sets the RD bit.
        /// </summary>
        public void CreateDNSPacket(string name, byte qtype, bool recursive)
        {
            var packet = new List<byte>();
            lock (s_random)
            {
                packet.Add((byte)s_random.Next(256));
                packet.Add((byte)s_random.Next(256));
            }
            packet.Add((byte)(recursive ? 0x01 : 0x00));
            packet.Add(0x00);
            packet.AddRange(GetBytesFromInt16(1)); // QDCOUNT
            packet.AddRange(new byte[6]);          // ANCOUNT, NSCOUNT, ARCOUNT
            foreach (string label in name.TrimEnd('.').Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(label);
                if (bytes.Length > 63)
                {
                    throw new ArgumentException("DNS label longer than 63 bytes: " + label);
                }
                packet.Add((byte)bytes.Length);
                packet.AddRange(bytes);
            }
            packet.Add(0x00);
            packet.AddRange(GetBytesFromInt16(qtype));
            packet.AddRange(GetBytesFromInt16(1)); // class IN
            m_bPacket = packet.ToArray();
        }

        public int GetPacketLen()
        {
            return m_bPacket.Length;
        }

        public byte[] GetPacket()
        {
            return m_bPacket;
        }

        public void SetReceivePacket(byte[] received)
        {
            m_bReceivedBytes = received ?? new byte[0];
        }

        /// <summary>
        /// The received packet when it is a response to this query (same ID, QR set), else null.
        /// </summary>
        public byte[] GetResponsePacket()
        {
            if (m_bReceivedBytes.Length < 12 || m_bPacket.Length < 12 ||
                m_bReceivedBytes[0] != m_bPacket[0] || m_bReceivedBytes[1] != m_bPacket[1] ||
                (m_bReceivedBytes[2] & 0x80) == 0)
            {
                return null;
            }
            return m_bReceivedBytes;
        }

        /// <summary>
        /// Two bytes, most significant first (network order).
        /// </summary>
        protected static byte[] GetBytesFromInt16(short value)
        {
            return new[] { (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF) };
        }

        protected static string CreateRandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            var builder = new StringBuilder(length);
            lock (s_random)
            {
                for (int i = 0; i < length; i++)
                {
                    builder.Append(chars[s_random.Next(chars.Length)]);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads a DNS message: header, question and the answer records. Malformed input gives a
        /// message with no question and no answers (IsValid false).
        /// </summary>
        public class PacketExplode
        {
            public const int TypeA = 1;
            public const int TypeTXT = 16;
            public const int TypeAAAA = 28;

            private readonly byte[] _packet;
            private readonly List<Record> _answers = new List<Record>();

            /// <summary>
            /// One resource record: owner name, type, and where its data lies in the packet.
            /// </summary>
            private class Record
            {
                public string name;
                public int type;
                public int dataOffset;
                public int dataLength;
            }

            public PacketExplode(byte[] packet)
            {
                _packet = packet ?? new byte[0];
                QuestionName = string.Empty;
                try
                {
                    int offset = 12;
                    int questions = ReadUInt16(4);
                    for (int i = 0; i < questions; i++)
                    {
                        string name = ReadName(ref offset);
                        if (i == 0)
                        {
                            QuestionName = name;
                            QuestionType = ReadUInt16(offset);
                            QuestionEnd = offset + 4;
                        }
                        offset += 4;
                    }
                    int answers = ReadUInt16(6);
                    for (int i = 0; i < answers; i++)
                    {
                        var record = new Record { name = ReadName(ref offset), type = ReadUInt16(offset) };
                        record.dataLength = ReadUInt16(offset + 8);
                        record.dataOffset = offset + 10;
                        offset = record.dataOffset + record.dataLength;
                        if (offset > _packet.Length)
                        {
                            throw new IndexOutOfRangeException();
                        }
                        _answers.Add(record);
                    }
                    IsValid = true;
                }
                catch (IndexOutOfRangeException)
                {
                    _answers.Clear();
                }
            }

            public bool IsValid { get; private set; }
            public string QuestionName { get; private set; }
            public int QuestionType { get; private set; }

            /// <summary>
            /// Offset just past the first question (0 when there is none).
            /// </summary>
            public int QuestionEnd { get; private set; }

            public bool IsResponse()
            {
                return _packet.Length >= 12 && (_packet[2] & 0x80) != 0;
            }

            public int GetResponseCode()
            {
                return _packet.Length < 12 ? -1 : _packet[3] & 0x0F;
            }

            /// <summary>
            /// The ANCOUNT of the header, as the sender wrote it.
            /// </summary>
            public int GetAnswerCount()
            {
                return _packet.Length < 12 ? 0 : ReadUInt16(6);
            }

            /// <summary>
            /// The addresses of the A and AAAA answers.
            /// </summary>
            public List<IPAddress> GetAddresses()
            {
                var addresses = new List<IPAddress>();
                foreach (Record record in _answers)
                {
                    if ((record.type == TypeA && record.dataLength == 4) || (record.type == TypeAAAA && record.dataLength == 16))
                    {
                        addresses.Add(new IPAddress(GetData(record)));
                    }
                }
                return addresses;
            }

            /// <summary>
            /// The TXT answers, each one's character-strings joined.
            /// </summary>
            public List<string> GetTxtRecords()
            {
                var texts = new List<string>();
                foreach (Record record in _answers)
                {
                    if (record.type != TypeTXT)
                    {
                        continue;
                    }
                    var text = new StringBuilder();
                    int offset = record.dataOffset;
                    int end = record.dataOffset + record.dataLength;
                    while (offset < end)
                    {
                        int length = Math.Min(_packet[offset], end - offset - 1);
                        text.Append(Encoding.UTF8.GetString(_packet, offset + 1, length));
                        offset += length + 1;
                    }
                    texts.Add(text.ToString());
                }
                return texts;
            }

            private byte[] GetData(Record record)
            {
                var data = new byte[record.dataLength];
                Array.Copy(_packet, record.dataOffset, data, 0, record.dataLength);
                return data;
            }

            private int ReadUInt16(int offset)
            {
                return (_packet[offset] << 8) | _packet[offset + 1];
            }

            /// <summary>
            /// Reads a possibly compressed name at offset and moves offset past it.
            /// </summary>
            private string ReadName(ref int offset)
            {
                var labels = new List<string>();
                int position = offset;
                bool jumped = false;
                for (int hops = 0; hops < 64; hops++)
                {
                    int length = _packet[position];
                    if ((length & 0xC0) == 0xC0)
                    {
                        if (!jumped)
                        {
                            offset = position + 2;
                        }
                        jumped = true;
                        position = ((length & 0x3F) << 8) | _packet[position + 1];
                        continue;
                    }
                    if (length == 0)
                    {
                        if (!jumped)
                        {
                            offset = position + 1;
                        }
                        return string.Join(".", labels);
                    }
                    if (position + 1 + length > _packet.Length)
                    {
                        throw new IndexOutOfRangeException();
                    }
                    labels.Add(Encoding.ASCII.GetString(_packet, position + 1, length));
                    position += length + 1;
                }
                throw new IndexOutOfRangeException();
            }
        }
    }
}
