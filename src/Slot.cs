/*
 * Names three slots with explicit integer values 0, 1 and 2, which stay fixed if members are
 * reordered.
 */
namespace SmelterLink
{
    internal enum Slot
    {
        Input = 0,
        Fuel = 1,
        Output = 2
    }
}
