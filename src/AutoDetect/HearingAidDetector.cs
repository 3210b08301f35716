using System;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.AutoDetect
{
    public static class HearingAidDetector
    {
        /// <summary>
        /// Maps a detected hearing aid to its platform, and to the protocol used to talk to it:
        /// I2C unless SDA is enforced
        /// </summary>
        public static Tuple<HearingAidPlatform, CommsProtocol> GetPlatformAndProtocol(DetectedHearingAid hearingAid, bool enforceSda)
        {
            var platform = (HearingAidPlatform)Enum.Parse(typeof(HearingAidPlatform), hearingAid.ToString());

            return Tuple.Create(platform, enforceSda ? CommsProtocol.SDA : CommsProtocol.I2C);
        }
    }
}
