// Stand-in for the IntelHexFormatReader package, which NuGet does not serve here: only the
// members that DORRAVEL.Comms.Managed calls, a parser of one Intel HEX line into its data bytes.
using System;
using System.Globalization;
using System.Linq;
using IntelHexFormatReader.Model;

namespace IntelHexFormatReader
{
    public static class HexFileLineParser
    {
        private const int HighestRecordType = 5;

        /// <summary>
        /// Parses ':', byte count, 16-bit address, record type, data and checksum
        /// </summary>
        /// <exception cref="FormatException">If the line is malformed or its checksum is wrong</exception>
        public static IntelHexRecord ParseLine(string line)
        {
            if (line == null || line.Length < 11 || line[0] != ':' || line.Length % 2 == 0)
            {
                throw new FormatException($"Not an Intel HEX record: '{line}'");
            }

            var bytes = new byte[(line.Length - 1) / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(line.Substring(1 + i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    throw new FormatException($"Intel HEX record has a character that is not hexadecimal: '{line}'");
                }
            }

            var byteCount = bytes[0];
            if (bytes.Length != byteCount + 5 || bytes[3] > HighestRecordType)
            {
                throw new FormatException($"Intel HEX record has the wrong length or an unknown type: '{line}'");
            }

            if (bytes.Sum(b => b) % 256 != 0)
            {
                throw new FormatException($"Intel HEX record has a wrong checksum: '{line}'");
            }

            return new IntelHexRecord(bytes.Skip(4).Take(byteCount).ToArray());
        }
    }
}
