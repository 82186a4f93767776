/*
 * Holds one Receivable ('R') or Payable ('P') category with its sub categories;
 * CategoryRepository.GetAll builds these and adds to SubCategories. Any type other than 'P' is
 * reported as "Receivable".
 */
using System.Collections.Generic;

namespace OBLEBEX.Data
{
    /// <summary>
    /// A receivable/payable main category with its sub categories, in one tree so the screen can
    /// fill both parts of itself from a single fetch. SubCategories is never null, even for a
    /// category nobody has filled one for yet.
    /// </summary>
    internal sealed class Category
    {
        public const char Receivable = 'R';
        public const char Payable = 'P';

        public int CategoryId { get; set; }
        public char CategoryType { get; set; }
        public string Name { get; set; }
        public List<SubCategory> SubCategories { get; } = new List<SubCategory>();

        /// <summary>
        /// For the tree and the confirmations to read "Receivable"/"Payable" instead of the
        /// one-letter code, without every caller repeating the mapping.
        /// </summary>
        public string MainCategoryName { get { return MainName(CategoryType); } }
        /// <summary>
        /// The rule is one-sided: anything that is not Payable reads as "Receivable", including an
        /// unexpected character.
        /// </summary>
        public static string MainName(char type) { return type == Payable ? "Payable" : "Receivable"; }
        public override string ToString() { return Name; }
    }
}
