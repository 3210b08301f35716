// Stand-in for the IntelHexFormatReader package (see HexFileLineParser.cs): one parsed record.
namespace IntelHexFormatReader.Model
{
    public class IntelHexRecord
    {
        internal IntelHexRecord(byte[] bytes)
        {
            Bytes = bytes;
        }

        /// <summary>
        /// The record's data bytes
        /// </summary>
        public byte[] Bytes { get; }
    }
}
