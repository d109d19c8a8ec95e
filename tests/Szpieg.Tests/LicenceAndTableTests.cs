/*
 * Checks that CLicChecker refuses an empty licence list and a licence text it does not accept. It
 * also checks that CTable and CDokTable take their key column from the table's primary key in the
 * database and write it into every column. The remaining checks cover finding and removing columns
 * by name and keeping settings through CDokTable serialization.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using Szpieg_2;
using Xunit;

namespace Szpieg.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void CheckLicRefusesWithoutALicenceAndWithARefusedOne()
        {
            using (Baza baza = new Baza())
            {
                // Both an empty licence list and a non-matching licence string must give false.
                Assert.False(CLicChecker.CheckLic(baza.ConnectionString, new StringCollection()));
                Assert.False(CLicChecker.CheckLic(baza.ConnectionString, new StringCollection { "SZPIEG_3 1234567890" }));
            }
        }
    }

    public class TableDefinitionTests
    {
        private static List<CDBField> Columns()
        {
            return new List<CDBField>
            {
                new CDBField("tw_Nazwa", "Nazwa towaru", "", "tw__Towar"),
                new CDBField("tw_Opis", "Opis", "", "tw__Towar")
            };
        }

        [Fact]
        public void KeyColumnComesFromThePrimaryKey()
        {
            using (Baza baza = new Baza())
            {
                // With a pool of one connection and a 3 second timeout, any call that leaves its
                // connection open makes the next open wait and fail, so the test also proves that
                // each call releases its connection.
                string oneConnection = baza.ConnectionString + ";Max Pool Size=1;Connect Timeout=3";
                CTable table = new CTable("tw__Towar", "tw_Symbol", oneConnection, Columns());

                // The key comes from the primary key of tw__Towar, not from the tw_Symbol passed
                // in; it replaces each column's empty FKey, and TableName is filled the same way.
                Assert.Equal("tw_Id", table.KeyColumn);
                Assert.Equal("tw_Id", table.GetKey(oneConnection));
                Assert.All(table.Columns, c => Assert.Equal("tw_Id", c.FKey));
                Assert.All(table.Columns, c => Assert.Equal("tw__Towar", c.TableName));
                Assert.Equal("Opis", table.GetColumn("tw_Opis").FOpis);
                table.RemoveColumn("tw_Opis");
                Assert.Null(table.GetColumn("tw_Opis"));
                Assert.Single(table.Columns);
            }
        }

        [Fact]
        public void GetKeyOfATableWithoutPrimaryKeyIsEmpty()
        {
            using (Baza baza = new Baza())
            {
                // pd_sesja has no primary key, so the key is empty and even the FKey given as x is
                // replaced with an empty string.
                CTable table = new CTable("pd_sesja", "ss_hid", baza.ConnectionString, new List<CDBField> { new CDBField("ss_hid", "Stacja", "x", "pd_sesja") });

                Assert.Equal("", table.KeyColumn);
                Assert.Equal("", table.GetKey(baza.ConnectionString));
                Assert.Equal("", table.Columns[0].FKey);
            }
        }

        [Fact]
        public void DokTableSurvivesSerializeAndDeserialize()
        {
            using (Baza baza = new Baza())
            {
                List<CDBField> columns = new List<CDBField> { new CDBField("dok_WartBrutto", "Wartość brutto", "", "dok__Dokument") };
                // Insert is turned off before the copy, so the round trip shows that both a
                // changed flag and the default update flag are kept.
                columns[0].insert = false;
                CDokTable table = new CDokTable("dok__Dokument", "dok_NrPelny", baza.ConnectionString, columns, 2);

                CDokTable copy = CDokTable.Deserialize(CDokTable.Serialize(table));

                Assert.Equal(2, copy.DokTyp);
                Assert.Equal("dok__Dokument", copy.TableName);
                Assert.Equal("dok_Id", copy.KeyColumn);
                Assert.Equal("dok_NrPelny", copy.UIKeyColumn);
                CDBField field = Assert.Single(copy.Columns);
                Assert.Equal("Wartość brutto", field.FOpis);
                Assert.False(field.insert);
                Assert.True(field.update);
            }
        }
    }
}
