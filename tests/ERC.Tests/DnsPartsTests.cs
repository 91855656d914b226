using System;
using System.Linq;
using Core;
using Xunit;

namespace ERC.Tests
{
    public class DnsPartsTests
    {
        [Fact]
        public void PacketExplodeReadsBackTheQueryAndTheEdnsOption()
        {
            var query = new EDNSPacket();
            byte[] id = { 1, 2, 3, 4, 5, 6, 7, 8 };
            query.CreateEDNSPacketMachineID("debug.example.", 16, id, true);
            byte[] packet = query.GetPacket();
            var read = new DNSPacket.PacketExplode(packet);
            Assert.True(read.IsValid);
            Assert.False(read.IsResponse());
            Assert.Equal("debug.example", read.QuestionName);
            Assert.Equal(16, read.QuestionType);
            Assert.Equal(1, packet[11]); // the OPT record is counted
            Assert.Equal(id, packet.Skip(packet.Length - 8).ToArray());

            // A response to it: same ID, QR set, one TXT and one A answer (name compressed).
            byte[] answers =
            {
                0xC0, 12, 0, 16, 0, 1, 0, 0, 0, 0, 0, 11, 4, (byte)'a', (byte)'=', (byte)'b', (byte)'c', 5, (byte)'d', (byte)'e', (byte)'f', (byte)'=', (byte)'1',
                0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 0, 0, 4, 127, 0, 0, 9
            };
            byte[] response = packet.Take(read.QuestionEnd).Concat(answers).ToArray();
            response[2] |= 0x80;
            response[7] = 2;
            response[11] = 0;
            query.SetReceivePacket(response);
            var answer = new DNSPacket.PacketExplode(query.GetResponsePacket());
            Assert.True(answer.IsResponse());
            Assert.Equal(2, answer.GetAnswerCount());
            Assert.Equal(new[] { "a=bcdef=1" }, answer.GetTxtRecords());
            Assert.Equal("127.0.0.9", answer.GetAddresses().Single().ToString());

            response[0] ^= 0xFF; // another query's ID
            query.SetReceivePacket(response);
            Assert.Null(query.GetResponsePacket());
        }
    }
}
