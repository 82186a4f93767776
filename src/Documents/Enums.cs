/*
 * Field kinds for accident document fields, and text alignment; values are set explicitly from
 * zero.
 */
namespace OBLEBEX.Documents
{
    internal enum AccidentFieldKind
    {
        Text = 0,
        Multi = 1,
        Choice = 2,
        Pick = 3,
        Date = 4,
        Money = 5,
        Number = 6,
    }

    internal enum Align
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }
}
