/*
 * Lays out the accident form as an ordered list of titled sections, each holding AccidentField
 * entries that tie a column of an Accident record to a label, an answer kind, optional choices and
 * a layout width. F is the shorthand that builds each entry and makes every Multi field wide. Show
 * reads a column through the Accident indexer and formats it by kind for text the customer sees.
 * The YesNo and ClaimStatuses arrays are shared by several fields rather than copied.
 */
using System.Collections.Generic;
using System.Globalization;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// One question on the Accident form.
    /// </summary>
    internal sealed class AccidentField
    {
        /// <summary>
        /// Column is the key Show passes to the Accident indexer, and Label is the question's
        /// caption.
        /// </summary>
        public string Column, Label;
        /// <summary>
        /// Kind selects the formatting branch in Show and, through F, makes Multi fields wide.
        /// </summary>
        public AccidentFieldKind Kind;

        /// <summary>For a field with a list of answers, the answers it can be.</summary>
        public string[] Choices;

        /// <summary>Wide fields get a full line of the form to themselves; the rest sit two to a line.</summary>
        public bool Wide;
    }

    internal static class AccidentFields
    {
        /// <summary>
        /// Every argument but column and label is optional, so a plain text question is written as
        /// F(column, label).
        /// </summary>
        private static AccidentField F(string column, string label, AccidentFieldKind kind = AccidentFieldKind.Text,
            string[] choices = null, bool wide = false)
        {
            // A Multi field is wide even when wide is passed as false.
            return new AccidentField { Column = column, Label = label, Kind = kind, Choices = choices,
                                       Wide = wide || kind == AccidentFieldKind.Multi };
        }

        /// <summary>How an answer is written down in details the customer sees.</summary>
        public static string Show(Accident accident, AccidentField field)
        {
            // A null column shows as an empty string before any formatting is tried.
            var value = accident[field.Column];
            if (value == null) return "";
            // en-US is fixed for money and counts, so the output doesn't follow the machine's
            // culture.
            var us = CultureInfo.GetCultureInfo("en-US");
            switch (field.Kind)
            {
                // Always $1,234.50, whichever computer the claim is produced on,
                // rather than in the number format of that machine's culture.
                case AccidentFieldKind.Money:
                    // The value is converted to decimal first, so a stored 1234.5 shows as
                    // $1,234.50.
                    return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("C2", us);
                case AccidentFieldKind.Date:
                    // The value has to be a DateTime, or the cast throws. The output is month,
                    // day, then four-digit year, with slashes.
                    return ((System.DateTime)value).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                case AccidentFieldKind.Number:
                    // Counts get thousands separators, so 12345 shows as 12,345.
                    return System.Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString("N0", us);
                default:
                    // Text, Multi, Pick and Choice answers all land here as the stored text in the
                    // current culture, with the ends trimmed.
                    return System.Convert.ToString(value, CultureInfo.CurrentCulture).Trim();
            }
        }

        /// <summary>
        /// The leading empty entry lets a yes-or-no answer stay unanswered. Every Pick list here
        /// starts with one, while the Choice lists don't.
        /// </summary>
        private static readonly string[] YesNo = new[] { "", "Yes", "No" };

        /// <summary>
        /// Public, with the same empty first entry, and used below for the ClaimStatus field.
        /// </summary>
        public static readonly string[] ClaimStatuses =
        {
            "", "Not filed", "Reported", "Under review", "Approved", "Denied", "Paid", "Closed"
        };

        /// <summary>
        /// Each key is a section heading paired with its questions, kept in the order written.
        /// Multi questions and the two marked wide take a full line, while the rest sit two to a
        /// line.
        /// </summary>
        public static readonly List<KeyValuePair<string, AccidentField[]>> Sections =
            new List<KeyValuePair<string, AccidentField[]>>
            {
                new KeyValuePair<string, AccidentField[]>("The accident", new[]
                {
                    F("Location", "Location / intersection"), F("City", "City"),
                    F("AccidentType", "Type", AccidentFieldKind.Choice, new[]
                    {
                        "Rear-ended (hit from behind)", "Rear-ended another car", "Hit another car", "Hit by another car",
                        "Side-swipe", "Parked car was hit", "Hit a parked car", "Hit an object / pole",
                        "Pedestrian or cyclist", "Hit-and-run", "Other"
                    }),
                    F("Fault", "Fault", AccidentFieldKind.Pick, new[] { "", "Our driver", "Other driver", "Shared", "Not decided yet" }),
                    F("Weather", "Weather / road", AccidentFieldKind.Choice, new[] { "Clear / dry", "Rain / wet", "Snow / ice", "Fog", "Dark / night", "Other" }),
                    F("Mileage", "Mileage", AccidentFieldKind.Number),
                    F("Drivable", "Car drivable?", AccidentFieldKind.Pick, YesNo),
                    F("Towed", "Towed?", AccidentFieldKind.Pick, YesNo),
                    F("TowedTo", "Towed to"),
                    F("Injuries", "Injuries", AccidentFieldKind.Pick, new[] { "", "None", "Our driver", "Other party", "Both", "Not known" }),
                    F("InjuryNotes", "Injury notes", wide: true),
                    F("Description", "What happened", AccidentFieldKind.Multi)
                }),
                new KeyValuePair<string, AccidentField[]>("Police", new[]
                {
                    F("PoliceReport", "Police report made?", AccidentFieldKind.Pick, YesNo),
                    F("PoliceReportNo", "Report no."), F("PoliceDept", "Police department"),
                    F("OfficerName", "Officer name"), F("OfficerBadge", "Badge no."),
                    F("TicketGiven", "Ticket given to", AccidentFieldKind.Choice, new[]
                    {
                        "No ticket", "Our driver", "Other driver", "Both drivers"
                    })
                }),
                new KeyValuePair<string, AccidentField[]>("The other party", new[]
                {
                    F("OtherName", "Driver name"), F("OtherPhone", "Phone"), F("OtherAddress", "Address"),
                    F("OtherLicense", "Licence no."), F("OtherPlate", "Plate"), F("OtherCar", "Car (make, model, colour)"),
                    F("OtherInsurance", "Insurance company"), F("OtherPolicy", "Policy no."), F("OtherInsurancePhone", "Insurance phone"),
                    F("OtherClaimNo", "Their claim no."),
                    F("Witnesses", "Witnesses (names, phones)", AccidentFieldKind.Multi)
                }),
                new KeyValuePair<string, AccidentField[]>("Our insurance claim", new[]
                {
                    F("OurInsurance", "Our insurance"), F("ClaimNo", "Claim no."),
                    F("ClaimDate", "Claim date", AccidentFieldKind.Date),
                    F("ClaimStatus", "Claim status", AccidentFieldKind.Pick, ClaimStatuses),
                    F("AdjusterName", "Adjuster"), F("AdjusterPhone", "Adjuster phone"), F("AdjusterEmail", "Adjuster email"),
                    F("InsurancePaid", "Insurance paid ($)", AccidentFieldKind.Money),
                    F("Deductible", "Deductible ($)", AccidentFieldKind.Money),
                    F("DeductiblePaidBy", "Deductible paid by", AccidentFieldKind.Pick,
                        new[] { "", "Our company", "Driver", "Other party's insurance", "Waived" })
                }),
                new KeyValuePair<string, AccidentField[]>("Damage and repair", new[]
                {
                    F("DamageDescription", "Damage", AccidentFieldKind.Multi),
                    F("EstimateShop", "Estimate from (shop)"), F("EstimateAmount", "Estimate ($)", AccidentFieldKind.Money),
                    F("RepairShop", "Repair shop"), F("RepairCost", "Final repair cost ($)", AccidentFieldKind.Money),
                    F("RepairIn", "In the shop on", AccidentFieldKind.Date), F("RepairOut", "Back on the road", AccidentFieldKind.Date)
                }),
                new KeyValuePair<string, AccidentField[]>("Who pays", new[]
                {
                    F("WhoPays", "Who pays", AccidentFieldKind.Pick,
                        new[] { "", "Our insurance", "Other party's insurance", "Our company", "Driver", "Shared" }),
                    F("DaysOffRoad", "Days off the road", AccidentFieldKind.Number),
                    F("DriverOwes", "Driver owes ($)", AccidentFieldKind.Money),
                    F("DriverPaid", "Driver has paid ($)", AccidentFieldKind.Money),
                    F("ReplacementCar", "Replacement car")
                }),
                new KeyValuePair<string, AccidentField[]>("Follow-up", new[]
                {
                    F("NextStep", "Next step", wide: true),
                    F("FollowUpDate", "Follow-up date", AccidentFieldKind.Date),
                    F("Notes", "Notes", AccidentFieldKind.Multi)
                })
            };
    }
}
