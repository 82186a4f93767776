/*
 * A sub category row: its id, its parent's CategoryId, and a name returned by ToString for list
 * display.
 */
namespace OBLEBEX.Data
{
    /// <summary>
    /// A sub category and the category it hangs off.
    /// </summary>
    internal sealed class SubCategory
    {
        public int SubCategoryId { get; set; }
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public override string ToString() { return Name; }
    }
}
