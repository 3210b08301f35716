/*
 * Maps each protocol command to a one-byte code; Update is the high-level command, and the 0x64 to
 * 0x69 codes declared after it are the low-level steps used for updating.
 */
using DORRAVEL.Comms.Managed;

namespace DORRAVEL.Comms.Managed
{
    internal enum AhpCommand
    {
        Unknown = 0x00,
        SetSide = 0x01,
        ReadEEPROM = 0x02,
        WriteEEPROM = 0x03,
        ChangeLED = 0x04,
        ThreeWireReadWrite = 0x07,
        ThreeWireGetTiming = 0x08,
        ThreeWireSetTiming = 0x09,
        DetectHardware = 0x0A,
        SetAidPower = 0x0B,
        I2CReadWrite = 0x0C,

        //"High level commands" which require more low level commands
        Update = 0x05,

        //"Low level commands" for update
        FlashRead = 0x64,
        FlashErase = 0x65,
        FlashWrite = 0x66,
        StartAhpro3 = 0x67,
        UndocumentedEndUpdate1 = 0x68,
        UndocumentedEndUpdate2 = 0x69,

        /// <summary>
        /// Incus sends CheckBattery with an empty payload and expects a one-byte reply.
        /// </summary>
        CheckBattery = 0x0e,
    }
}
