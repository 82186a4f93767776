/*
 * Scanner color modes; the values 1, 2 and 4 are set explicitly, each one a separate bit.
 */
namespace OBLEBEX.Devices
{
    internal enum ScanColor
    {
        Color = 1,
        Grayscale = 2,
        BlackAndWhite = 4,
    }
}
