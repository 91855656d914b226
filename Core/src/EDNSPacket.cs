using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Core
{
    /// <summary>
    /// Appends an OPT record with no option data to the query built by CreateDNSPacket. The 11
    /// bytes are a root name, type 0x0029, UDP size 0x0500 (1280), extended RCODE, version, two
    /// flag bytes and a zero RDLENGTH.
    /// </summary>
    public class SimpleEDNSPacket : DNSPacket
    {
        public void CreateEDNSPacket(string url, byte packetType, bool recursive)
        {
            CreateDNSPacket(url, packetType, recursive);
            
            if (GetPacketLen() > 0)
            {
                int nTotalEdnsLength = 0;
                nTotalEdnsLength += 10;

                short optionDataLength = 0x00;

                nTotalEdnsLength += optionDataLength + 1;

                byte[] newPacket = new byte[GetPacketLen() + nTotalEdnsLength];

                m_bPacket.CopyTo(newPacket, 0);

                Int32 index = m_bPacket.Length;
                newPacket[index++] = 0x00; //Name field set to zero always.
                newPacket[index++] = 0x00;
                newPacket[index++] = 0x29; // type OPT

                newPacket[index++] = 0x05; // UDP Payload size
                
                newPacket[index++] = 0x00;

                newPacket[index++] = 0x00; // Higher bits of extended RCCODE
                newPacket[index++] = 0x00; // EDNS version number
                newPacket[index++] = 0x00; // DO bit;

                newPacket[index++] = 0x00; 
                newPacket[index++] = 0x00;
                newPacket[index++] = 0x00;

                // Byte 11 is the low byte of ARCOUNT. ORing in 1 counts the appended record when
                // the query had no additional records (0 becomes 1).
                newPacket[11] |= 0x01;

                m_bPacket = newPacket;
            }
        }
    }

    /// <summary>
    /// Builds queries with an OPT record that carries caller-supplied option data. The device ID is
    /// kept from option bytes 11 to 18.
    /// </summary>
    public class EDNSPacket : DNSPacket
    {
        private byte[] m_bOPDATA;
        private byte[] m_bMachineID;

        public EDNSPacket()
        {
            m_bReceivedBytes = new Byte[0];
        }

        /*
         * 
         * Packet Format :- 
         * 
         *          | EDNS Header -- 12 bytes(labels --  ID, info, questioncount etc)|
         *          | EDNS Payload                                                   |
         *     
         *      Where
         * 
         *          EDNS Header Format :- 
         *  
         *                         0  1  2  3  4  5  6  7    8  9  10 11 12 13 14 15   -- Data Bits
         *                        |  ID                  |  | Info                |   -- Header
         *                        |  QCount              |  | ANCount             |
         *                        |  NScount             |  | ARCount             |
         * 
         *          EDNS Payload Format :-
         * 
         *                         |  NULL                |  | Type --OPT         |
         *                         | UDP-Payload Size     |
         *                         | Higher bits          | | EDNS version        |
         *                         | DNSSEC ok + Z        |
         *                         | Payload Size         | | OPDATA              |  

         */

        public void CreateEDNSPacket(string sURL, byte bType, byte[] bOPDATA, bool recursive)
        {
            m_bOPDATA = bOPDATA;
            // GetDeviceIDFromOPDATA reads bOPDATA[11..18], so bOPDATA must hold at least 19 bytes.
            // Otherwise this throws before any packet is built.
            GetDeviceIDFromOPDATA(m_bOPDATA);

            CreateDNSPacket(sURL, bType, recursive);

            if (GetPacketLen() > 0)
            {
                int nTotalEdnsLength = 0;

                //add the total number of bytes of padding necessary ...
                nTotalEdnsLength += 10;

                // Convert.ToInt16 throws OverflowException for option data longer than 32767
                // bytes.
                short optionDataLength = Convert.ToInt16(m_bOPDATA.Length); 

                // The appended size is 11 fixed bytes plus the option data. For example, 19 bytes
                // of option data adds 30 bytes.
                nTotalEdnsLength += optionDataLength + 1;

                byte[] newPacket = new byte[GetPacketLen() + nTotalEdnsLength];

                m_bPacket.CopyTo(newPacket, 0);

                Int32 index = m_bPacket.Length;
                newPacket[index++] = 0x00; //Name field set to zero always.
                newPacket[index++] = 0x00;
                newPacket[index++] = 0x29; // type OPT

                // Here the UDP size is 0x0200 (512). The machine ID overload advertises 0x0500
                // (1280).
                newPacket[index++] = 0x02; // UDP Payload size
                newPacket[index++] = 0x00;  

                newPacket[index++] = 0x00; // Higher bits of extended RCCODE
                newPacket[index++] = 0x00; // EDNS version number
                newPacket[index++] = 0x00; // DO bit;
                newPacket[index++] = 0x00; //Z bits are zero.

                //payload length, based on the option data and other fields
                byte[] rdLengthBytes = GetBytesFromInt16(optionDataLength);
                
                // The allocation reserves exactly two bytes for RDLENGTH, so GetBytesFromInt16
                // must return two bytes.
                for (int i = 0; i <rdLengthBytes.Length; i++)
                {
                    newPacket[index++] =  rdLengthBytes[i];
                }

                for (int i = 0; i < optionDataLength; i++)
                {
                    newPacket[index++] = bOPDATA[i];
                }

                newPacket[11] |= 0x01;

                m_bPacket = newPacket;
            }
        }

        /// <summary>
        /// Wraps a query that was already built. Only the first nLen bytes of bInputPacket are
        /// used, and nLen must be at least 12 so that ARCOUNT exists. It throws when nLen is 0 or
        /// less. m_bMachineID is left unchanged.
        /// </summary>
        public void CreateEDNSPacket(byte[] bInputPacket, int nLen, byte[] bOPDATA)
        {
            m_bOPDATA = bOPDATA;

            if (nLen > 0)
            {
                int nTotalEdnsLength = 0;

                //add the total number of bytes of padding necessary ...
                nTotalEdnsLength += 10;

                short optionDataLength = Convert.ToInt16(bOPDATA.Length);

                nTotalEdnsLength += optionDataLength + 1;
              
                byte[] newPacket = new byte[nLen + nTotalEdnsLength];
                
                for (int index = 0; index < nLen; index++)
                    newPacket[index] = bInputPacket[index];

                newPacket[11] |= 0x01;

                Int32 count = nLen;
                newPacket[count++] = 0x00; //Name field set to zero always.
                newPacket[count++] = 0x00;
                
                newPacket[count++] = 0x29; // type OPT

                newPacket[count++] = 0x02; // UDP Payload size
                newPacket[count++] = 0x00;

                newPacket[count++] = 0x00; // Higher bits of extended RCCODE
                newPacket[count++] = 0x00; // EDNS version number

                newPacket[count++] = 0x00; // DNSSEC OK + Z
                newPacket[count++] = 0x00;

                //payload length, based on the option data and other fields

                byte[] rdLengthBytes = GetBytesFromInt16(optionDataLength);

                for (int i = 0; i < rdLengthBytes.Length; i++)
                    newPacket[count++] = rdLengthBytes[i];
     
                for (int i = 0; i < optionDataLength; i++)
                    newPacket[count++] = bOPDATA[i];

                m_bPacket = newPacket;
            
            }
            else
                throw new Exception("Input length to CreateDNSPacket() was 0");
        }


        /// <summary>
        /// A random 12-character label gives a query name that differs on each call.
        /// </summary>
        public void CreateRandomEDNSPacket(byte bType, byte[] bOPDATA, bool recursive)
        {
            string sTemp = "www.";
            sTemp += CreateRandomString(12);
            sTemp += ".com";
           
            CreateEDNSPacket(sTemp, bType, bOPDATA, recursive);
        }

        /// <summary>
        /// With a null machine ID the option data is empty, so RDLENGTH is 0. With 8 bytes it gets
        /// a 19-byte option: option code 0x0004, length 0x000F (15), seven fixed bytes, then the
        /// ID. Any other length returns with the plain query and no OPT record.
        /// </summary>
        public void CreateEDNSPacketMachineID(string sURL, byte bType, byte[] bMachineID, bool recursive)
        {
            CreateDNSPacket(sURL, bType, recursive);

            if (bMachineID == null)
            {
                m_bOPDATA = new byte[0];
                m_bMachineID = null;                
            }
            else if (bMachineID.Length == 8)
            {
                m_bOPDATA = new byte[] { 0, 4, 0, 0xF, 0x4F, 0x70, 0x65, 0x6E, 0x44, 0x4E, 0x53, 0xAA, 0xAA, 0xBB, 0xBB, 0xCC, 0xCC, 0xDD, 0xDD };
                m_bMachineID = bMachineID;
                // The ID overwrites the eight placeholder bytes at offsets 11 to 18, which
                // GetDeviceIDFromOPDATA reads back.
                for (int i = 0; i < 8; i++)
                {
                    m_bOPDATA[i + 11] = bMachineID[i];
                }
            }
            else
            {
                return;
            }

            if (GetPacketLen() > 0)
            {
                int nTotalEdnsLength = 0;

                //add the total number of bytes of padding necessary ...
                nTotalEdnsLength += 10;

                short optionDataLength = Convert.ToInt16(m_bOPDATA.Length);

                nTotalEdnsLength += optionDataLength + 1;

                byte[] newPacket = new byte[GetPacketLen() + nTotalEdnsLength];

                m_bPacket.CopyTo(newPacket, 0);

                Int32 index = m_bPacket.Length;
                newPacket[index++] = 0x00; //Name field set to zero always.
                newPacket[index++] = 0x00;
                newPacket[index++] = 0x29; // type OPT

                newPacket[index++] = 0x05; // UDP Payload size             
                newPacket[index++] = 0x00;

                newPacket[index++] = 0x00; // Higher bits of extended RCCODE
                newPacket[index++] = 0x00; // EDNS version number
                newPacket[index++] = 0x00; // DO bit;
                newPacket[index++] = 0x00; //Z bits are zero.

                //payload length, based on the option data and other fields
                byte[] rdLengthBytes = GetBytesFromInt16(optionDataLength);

                for (int i = 0; i < rdLengthBytes.Length; i++)
                {
                    newPacket[index++] = rdLengthBytes[i];
                }

                for (int i = 0; i < optionDataLength; i++)
                {
                    newPacket[index++] = m_bOPDATA[i];
                }

                newPacket[11] |= 0x01;

                m_bPacket = newPacket;
            }
        }

        /// <summary>
        /// Reuses the current m_bMachineID array. After CreateEDNSPacketMachineID that array is the
        /// caller's own, so it is written in place.
        /// </summary>
        private void GetDeviceIDFromOPDATA(byte[] bOPDATA)
        {
            if (m_bMachineID == null)
                m_bMachineID = new byte[8];
            m_bMachineID[0] = bOPDATA[11];
            m_bMachineID[1] = bOPDATA[12];
            m_bMachineID[2] = bOPDATA[13];
            m_bMachineID[3] = bOPDATA[14];
            m_bMachineID[4] = bOPDATA[15];
            m_bMachineID[5] = bOPDATA[16];
            m_bMachineID[6] = bOPDATA[17];
            m_bMachineID[7] = bOPDATA[18];
        }
    }
}
