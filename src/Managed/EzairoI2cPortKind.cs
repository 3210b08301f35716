namespace DORRAVEL.Comms.Managed
{
    /// <summary>
    /// The I2C ports of an Ezairo hearing aid; each value is the port's 7-bit I2C address
    /// </summary>
    public enum EzairoI2cPortKind
    {
        ePxU = 0x20
    }
}
