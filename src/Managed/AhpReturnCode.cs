/*
 * Defines the public result codes, with Ok as zero and failures numbered 1 to 8; referencing any
 * of the five entries marked Obsolete produces a build warning.
 */
using System;

namespace DORRAVEL.Comms.Managed
{
    public enum AhpReturnCode
    {
        Ok = 0,
        Timeout = 1,
        [Obsolete("Only used by the original AHPro3 drivers")] CommunicationsError = 2,
        [Obsolete("Only used by the original AHPro3 drivers")] BadData = 3,
        [Obsolete("Only used by the original AHPro3 drivers")] CouldNotOpenConnection = 4,
        WriteFailed = 5,
        [Obsolete("Only used by the original AHPro3 drivers")] OutOfMemory = 6,
        TaskFailed = 7,
        [Obsolete("Only used by the original AHPro3 drivers")] ProgrammerNotFound = 8,
    }
}
