/*
 * Checks that RpcJson can serialize a Record and a DataTable and deserialize them back without
 * losing their shape. For the record, that means its Id, the CLR kind of each value and its nulls.
 * For the table, it means column order, column types, rows and DBNull cells.
 */
using System;
using System.Data;
using OBLEBEX.Data;
using Xunit;
using Record = OBLEBEX.Data.Record;

namespace OBLEBEX.Tests.Data
{
    public class RpcJsonTests
    {
        /// <summary>
        /// Serializes with the static type T and deserializes with the same type, so each test
        /// checks the pair as a whole rather than any wire format.
        /// </summary>
        static T RoundTrip<T>(T value)
        {
            return (T)RpcJson.Deserialize(RpcJson.Serialize(value, typeof(T)), typeof(T));
        }

        [Fact]
        public void A_record_keeps_its_id_and_the_kind_of_each_value()
        {
            Record record = new Record { Id = 7 };
            record["Make"] = "Toyota";
            record["PurchasePrice"] = 12345.67m;
            record["Active"] = true;
            record["DateOfPurchase"] = new DateTime(2026, 3, 4);
            record["PaymentDate"] = 15;
            record["Color"] = null;

            Record back = RoundTrip(record);

            Assert.Equal(7, back.Id);
            // The key is read in lower case although it was set as "Make", so this also checks
            // that the rebuilt record looks up keys without regard to case.
            Assert.Equal("Toyota", back["make"]);
            Assert.Equal(12345.67m, back["PurchasePrice"]);
            Assert.Equal(true, back["Active"]);
            Assert.Equal(new DateTime(2026, 3, 4), back["DateOfPurchase"]);
            // Assert.Equal compares as object here, so an int 15 that came back as a long or a
            // decimal would fail; the kind must survive, not just the number.
            Assert.Equal(15, back["PaymentDate"]);
            Assert.Null(back["Color"]);
        }

        [Fact]
        public void A_table_keeps_its_columns_types_and_nulls()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Plate", typeof(string));
            table.Columns.Add("Owed", typeof(decimal));
            table.Columns.Add("Due", typeof(DateTime));
            table.Rows.Add("ABC123", 250.5m, new DateTime(2026, 1, 2));
            table.Rows.Add("XYZ9", DBNull.Value, DBNull.Value);

            DataTable back = RoundTrip(table);

            Assert.Equal(new[] { "Plate", "Owed", "Due" }, new[] { back.Columns[0].ColumnName, back.Columns[1].ColumnName, back.Columns[2].ColumnName });
            Assert.Equal(typeof(decimal), back.Columns["Owed"].DataType);
            Assert.Equal(2, back.Rows.Count);
            Assert.Equal(250.5m, back.Rows[0]["Owed"]);
            Assert.Equal(new DateTime(2026, 1, 2), back.Rows[0]["Due"]);
            // An empty DataTable cell holds DBNull.Value rather than null, and the null cells must
            // come back in that form.
            Assert.Equal(DBNull.Value, back.Rows[1]["Owed"]);
        }
    }
}
