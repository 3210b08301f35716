/*
 * Names the aid platforms that detection can report, and the I2C and SDA reads, writes and timing
 * steps a cable offers for probing an aid.
 */
namespace DORRAVEL.Comms.AutoDetect
{
    public enum DetectedHearingAid
    {
        Wolverine,
        Voyageur
    }

    public interface IDetectionInterface
    {
        void PrepareForDetection();
        byte[] ReadI2C(int numBytesToRead);
        byte[] ReadSDA(byte[] preambleToSend, int numBytesToRead);
        void TimingSDA();
        void WriteI2C(byte[] bytesToWrite);
        byte[] WriteSDA(byte[] dataToWrite);
    }
}
