using System;
using System.IO.Ports;

namespace DorbeDex
{
    /// <summary>
    /// The sending side of XMODEM: 128-byte blocks with the 8-bit checksum, or with CRC-16 when
    /// the receiver starts with 'C', and 1024-byte blocks (XMODEM-1K) when asked for and the
    /// receiver uses CRC. Each read waits the port's ReadTimeout.
    /// </summary>
    class XModem
    {
        const byte SOH = 0x01;
        const byte STX = 0x02;
        const byte EOT = 0x04;
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        const byte CAN = 0x18;
        const byte CTRLZ = 0x1A;
        const int MaxRetries = 10;

        SerialPort port;

        public event EventHandler PacketSent;
        public event EventHandler PacketReceived;

        public XModem(SerialPort _port)
        {
            port = _port;
        }

        /// <summary>
        /// Returns the next byte from the receiver, or -1 when none came within ReadTimeout.
        /// </summary>
        int ReadReply()
        {
            int c;

            try
            {
                c = port.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }

            if (PacketReceived != null)
                PacketReceived(this, EventArgs.Empty);

            return c;
        }

        static ushort Crc16(byte[] data, int offset, int count)
        {
            ushort crc = 0;

            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);

                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }

            return crc;
        }

        /// <summary>
        /// Sends the first srcsz bytes of src. Throws when the receiver does not start, cancels,
        /// or does not acknowledge a block or the end within MaxRetries tries.
        /// </summary>
        public void XmodemTransmit(byte[] src, int srcsz, bool use1k)
        {
            int c = -1;

            #region Wait for the receiver's start byte
            for (int retry = 0; c != 'C' && c != NAK; retry++)
            {
                if (retry == MaxRetries)
                    throw new Exception("XMODEM: no start from the receiver.");

                c = ReadReply();

                if (c == CAN)
                    throw new Exception("XMODEM: cancelled by the receiver.");
            }
            bool crc = (c == 'C');
            #endregion

            int blockSize = (use1k && crc) ? 1024 : 128;
            byte[] block = new byte[3 + blockSize + (crc ? 2 : 1)];
            byte blockNumber = 1;

            for (int sent = 0; sent < srcsz; sent += blockSize)
            {
                #region Build the block
                block[0] = blockSize == 1024 ? STX : SOH;
                block[1] = blockNumber;
                block[2] = (byte)~blockNumber;

                int count = Math.Min(blockSize, srcsz - sent);
                Array.Copy(src, sent, block, 3, count);
                for (int i = 3 + count; i < 3 + blockSize; i++)
                    block[i] = CTRLZ;

                if (crc)
                {
                    ushort sum = Crc16(block, 3, blockSize);
                    block[3 + blockSize] = (byte)(sum >> 8);
                    block[4 + blockSize] = (byte)sum;
                }
                else
                {
                    byte sum = 0;
                    for (int i = 3; i < 3 + blockSize; i++)
                        sum += block[i];
                    block[3 + blockSize] = sum;
                }
                #endregion

                for (int retry = 0; ; retry++)
                {
                    if (retry == MaxRetries)
                        throw new Exception("XMODEM: block " + blockNumber.ToString() + " not acknowledged after " + MaxRetries.ToString() + " tries.");

                    // Whatever is left from before (another start byte, a late reply) would be
                    // taken as the reply to this block.
                    port.DiscardInBuffer();
                    port.Write(block, 0, block.Length);

                    if (PacketSent != null)
                        PacketSent(this, EventArgs.Empty);

                    c = ReadReply();

                    if (c == ACK)
                        break;

                    if (c == CAN)
                        throw new Exception("XMODEM: cancelled by the receiver.");
                }

                blockNumber++;
            }

            for (int retry = 0; ; retry++)
            {
                if (retry == MaxRetries)
                    throw new Exception("XMODEM: end of transfer not acknowledged.");

                port.Write(new byte[] { EOT }, 0, 1);

                if (ReadReply() == ACK)
                    break;
            }
        }
    }
}
