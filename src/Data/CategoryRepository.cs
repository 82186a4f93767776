/*
 * Reads and changes the Categories and SubCategories tables, with each public method on its own
 * short-lived connection. Adds first pass names through Clean, then go through Insert, which turns
 * SQL Server's duplicate-key errors 2627 and 2601 into a DuplicateNameException carrying a message
 * for the user. MoveCategory turns the same errors into that exception. EntriesUsing counts the
 * account entries that refer to a category or sub category. The delete methods remove rows without
 * looking at that count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    /// <summary>
    /// Receivable and Payable categories each with their own sub categories.
    /// The two main categories are the fixed types R and P.
    /// </summary>
    internal sealed class CategoryRepository : ICategoryRepository
    {
        /// <summary>Longest name saved; longer names are cut to this length.</summary>
        public const int NameMaxLength = 150;
        /// <summary>
        /// Each call to Open() uses this string to create a new connection.
        /// </summary>
        private readonly string connectionString;

        public CategoryRepository(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("A connection string is required.", nameof(connectionString));
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Every category with its sub categories (Receivable first, then Payable, each A to Z), read on
        /// one connection; the sub categories are attached to their category after it has been read.
        /// </summary>
        public List<Category> GetAll()
        {
            List<Category> list = new List<Category>();
            // Indexing categories by id lets each sub category row find its parent without
            // searching the list.
            Dictionary<int, Category> byId = new Dictionary<int, Category>();
            using (SqlConnection conn = Open())
            {
                // Type 'R' sorts first and every other type after it, then by name within each
                // type.
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT CategoryId, CategoryName, CategoryType FROM dbo.Categories " +
                    "ORDER BY CASE CategoryType WHEN 'R' THEN 0 ELSE 1 END, CategoryName", conn))
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Only the first character of the stored CategoryType is kept.
                        Category c = new Category { CategoryId = r.GetInt32(0), Name = r.GetString(1), CategoryType = r.GetString(2)[0] };
                        list.Add(c);
                        byId[c.CategoryId] = c;
                    }
                // This reuses the same connection. The first reader is disposed before this
                // command runs, because a connection without MARS allows only one open reader.
                // Since all rows are sorted by name and appended in order, each category's list
                // ends up A to Z. Rows whose CategoryId matched no category read above are
                // skipped.
                using (SqlCommand cmd = new SqlCommand("SELECT SubCategoryId, CategoryId, SubCategoryName FROM dbo.SubCategories ORDER BY SubCategoryName", conn))
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        Category parent;
                        if (byId.TryGetValue(r.GetInt32(1), out parent))
                            parent.SubCategories.Add(new SubCategory { SubCategoryId = r.GetInt32(0), CategoryId = parent.CategoryId, Name = r.GetString(2) });
                    }
            }
            return list;
        }

        /// <summary>The one main category asked for can only be R or P -- a typo can't make a third
        /// kind of category appear in the tree.</summary>
        public int AddCategory(char categoryType, string name)
        {
            // The type is checked before the name, so a bad type fails even when the name is
            // valid.
            if (categoryType != Category.Receivable && categoryType != Category.Payable)
                throw new ArgumentException("The main category must be Receivable or Payable.", nameof(categoryType));
            name = Clean(name);
            // The duplicate message quotes the cleaned name, the one actually sent to the
            // database.
            return Insert(
                "INSERT INTO dbo.Categories (CategoryName, CategoryType) OUTPUT INSERTED.CategoryId VALUES (@Name, @Type)",
                p => { p.Add("@Name", SqlDbType.NVarChar, NameMaxLength).Value = name; p.Add("@Type", SqlDbType.Char, 1).Value = categoryType.ToString(); },
                Category.MainName(categoryType) + " already has a category named \"" + name + "\".");
        }

        /// <summary>A name the database rejects as a duplicate under this category is reported as
        /// a DuplicateNameException.</summary>
        public int AddSubCategory(int categoryId, string name)
        {
            // Only the name is cleaned; the categoryId goes to the database as given.
            name = Clean(name);
            return Insert(
                "INSERT INTO dbo.SubCategories (CategoryId, SubCategoryName) OUTPUT INSERTED.SubCategoryId VALUES (@CategoryId, @Name)",
                p => { p.Add("@CategoryId", SqlDbType.Int).Value = categoryId; p.Add("@Name", SqlDbType.NVarChar, NameMaxLength).Value = name; },
                "This category already has a sub category named \"" + name + "\".");
        }

        /// <summary>
        /// How many AccountEntries rows carry this category or one of its sub categories, or this
        /// sub category -- 0 while the AccountEntries table doesn't exist yet.
        /// </summary>
        public int EntriesUsing(int? categoryId, int? subCategoryId)
        {
            // When both ids are null, both OR branches are false and the count is 0. A categoryId
            // counts entries on the category itself plus entries on any of its sub categories, so
            // entries on a sub category count toward its parent as well.
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = new SqlCommand(
                "IF OBJECT_ID('dbo.AccountEntries') IS NULL SELECT 0 ELSE SELECT COUNT(*) FROM dbo.AccountEntries e " +
                "WHERE (@CategoryId IS NOT NULL AND (e.CategoryId = @CategoryId OR " +
                "       e.SubCategoryId IN (SELECT SubCategoryId FROM dbo.SubCategories WHERE CategoryId = @CategoryId))) " +
                "   OR (@SubCategoryId IS NOT NULL AND e.SubCategoryId = @SubCategoryId)", conn))
            {
                // A null id is sent as DBNull so that the SQL IS NOT NULL tests can switch that
                // branch off.
                cmd.Parameters.Add("@CategoryId", SqlDbType.Int).Value = (object)categoryId ?? DBNull.Value;
                cmd.Parameters.Add("@SubCategoryId", SqlDbType.Int).Value = (object)subCategoryId ?? DBNull.Value;
                // Both branches return an int (the literal 0 or COUNT(*)), so the cast holds.
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Moves one category from Receivable to Payable (or back); its sub categories stay attached.
        /// A name already taken under the new main category is reported as a DuplicateNameException.
        /// </summary>
        public void MoveCategory(int categoryId, char newType, string name)
        {
            // Only CategoryType is updated. The name argument appears only in the duplicate
            // message and is not written. An unknown categoryId changes nothing and raises no
            // error.
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = new SqlCommand("UPDATE dbo.Categories SET CategoryType = @Type WHERE CategoryId = @Id", conn))
            {
                cmd.Parameters.Add("@Type", SqlDbType.Char, 1).Value = newType.ToString();
                cmd.Parameters.Add("@Id", SqlDbType.Int).Value = categoryId;
                try { cmd.ExecuteNonQuery(); }
                catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601)
                { throw new DuplicateNameException(Category.MainName(newType) + " already has a category named \"" + name + "\"."); }
            }
        }

        /// <summary>
        /// Both deletes run straight through Execute, without calling EntriesUsing. An unknown id
        /// deletes nothing, silently.
        /// </summary>
        public void DeleteCategory(int categoryId) { Execute("DELETE FROM dbo.Categories WHERE CategoryId = @Id", categoryId); }
        public void DeleteSubCategory(int subCategoryId) { Execute("DELETE FROM dbo.SubCategories WHERE SubCategoryId = @Id", subCategoryId); }

        /// <summary>
        /// Null becomes "", and the result is trimmed. An empty result throws ArgumentException. A
        /// name longer than 150 characters is cut to 150 and trimmed again, so a cut that lands
        /// after a space leaves no trailing space.
        /// </summary>
        private static string Clean(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) throw new ArgumentException("A name is required.", nameof(name));
            return name.Length <= NameMaxLength ? name : name.Substring(0, NameMaxLength).Trim();
        }

        /// <summary>
        /// The callback fills in the parameters, and ExecuteScalar returns the id from the OUTPUT
        /// clause. Any other SqlException passes through unchanged.
        /// </summary>
        private int Insert(string sql, Action<SqlParameterCollection> parameters, string duplicateMessage)
        {
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                parameters(cmd.Parameters);
                try { return (int)cmd.ExecuteScalar(); }
                // 2627 = unique constraint violation, 2601 = duplicate key in a unique index --
                // both mean a row with this name already exists.
                catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601) { throw new DuplicateNameException(duplicateMessage); }
            }
        }

        private void Execute(string sql, int id)
        {
            using (SqlConnection conn = Open())
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns an open connection that the caller must dispose, as each method here does with
        /// using.
        /// </summary>
        private SqlConnection Open()
        {
            SqlConnection conn = new SqlConnection(connectionString);
            conn.Open();
            return conn;
        }
    }
}
