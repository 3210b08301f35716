using System.Collections.Generic;
using System.Linq;
using System;

namespace DORRAVEL.Comms.Managed
{
    internal class I2cCommandFormatter
    {
        public static I2cCommandFormatter CreatePortFormatter(EzairoI2cPortKind portKind)
            => FromPort((int)portKind);

        static I2cCommandFormatter FromPort(int port)
        {
            if (port > byte.MaxValue || port < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 0 and 255 inclusive");
            }

            return new I2cCommandFormatter((byte)port);
        }

        readonly byte writeAddress;
        readonly byte readAddress;

        I2cCommandFormatter(byte i2cAddress)
        {
            const byte ReadOrWriteMask = 0x01; //bit 0 == 1 for reads, 0 for writes
            const byte OffsetAddressLeftBy = 1;
            
            writeAddress = (byte)((i2cAddress << OffsetAddressLeftBy) & ~ReadOrWriteMask);
            readAddress = (byte)((i2cAddress << OffsetAddressLeftBy) | ReadOrWriteMask);
        }

        public byte[] CreateReadCommand(int byteCount)
            => CreateI2CCommand(readAddress, Enumerable.Empty<byte>(), byteCount);

        public byte[] CreateWriteCommand(IEnumerable<byte> payload)
            => CreateI2CCommand(writeAddress, payload, 0);
        
        static void AddLittleEndianToBuffer(ICollection<byte> buffer, short value)
        {
            buffer.Add((byte)value);
            buffer.Add((byte)(value >> 8));
        }

        static byte[] CreateI2CCommand(byte deviceAddress, IEnumerable<byte> i2cSendPayload, int numReadBytes)
        {
            const int I2CHeaderSizeBytes = 5;
            const byte I2CUseRepeatedStart = 0x00;

            if (i2cSendPayload == null)
            {
                throw new ArgumentNullException(nameof(i2cSendPayload));
            }

            if (numReadBytes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numReadBytes));
            }

            var i2cCommand = new List<byte>
            {
                deviceAddress
            };

            //I2CSendLen is sent as a 16 bit number (in little endian format) followed by the
            //specified number of bytes to be sent with the Stop bit not being set (0x00)

            //As we don't know the final length to transfer, insert placeholder values (2x 0x00),
            //append the data to be sent and then modify the placeholders when we know it

            AddLittleEndianToBuffer(i2cCommand, (short)numReadBytes);

            i2cCommand.Add(I2CUseRepeatedStart);
            i2cCommand.Add(0);
            //Later on, overwrite this value (little endian) with the actual count

            var sendBytes = CopyTo(i2cSendPayload, i2cCommand);

            i2cCommand[I2CHeaderSizeBytes - 2] = (byte)(sendBytes & 0xFF);
            i2cCommand[I2CHeaderSizeBytes - 1] = (byte)(sendBytes >> 8);

            return i2cCommand.ToArray();
        }

        static int CopyTo(IEnumerable<byte> source, ICollection<byte> buffer)
        {
            const int MaximumPayloadLength = ushort.MaxValue;

            var count = 0;
            foreach (var b in source)
            {
                buffer.Add(b);
                count++;
                if (count > MaximumPayloadLength)
                {
                    throw new ArgumentException("Payload too large to send");
                }
            }
            return count;
        }
    }
}
