/*
 * Enumerations shared by the data layer: field value kinds, payment standing from PaidUp to
 * TwoPlusWeeksLate plus NoRate, and report column formats. Values are set explicitly from zero.
 */
namespace OBLEBEX.Data
{
    internal enum FieldKind
    {
        Text = 0,
        Date = 1,
        DateTime = 2,
        Decimal = 3,
        Integer = 4,
        Bool = 5,
        Picture = 6,
        Stamp = 7,
    }

    internal enum PaymentStatus
    {
        PaidUp = 0,
        DueThisWeek = 1,
        OneWeekLate = 2,
        TwoPlusWeeksLate = 3,
        NoRate = 4,
    }

    internal enum ReportKind
    {
        Text = 0,
        Number = 1,
        Money = 2,
        Date = 3,
        DateTime = 4,
    }
}
