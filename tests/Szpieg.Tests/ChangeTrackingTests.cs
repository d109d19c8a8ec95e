/*
 * Checks the parts that record and read row changes: Czzd_sz2_Tabela_zmiany creating and dropping
 * a change table, CTrigger and CDBField producing the tracking trigger, CTable reading, marking
 * and purging recorded changes, and CTable filling a grid. Each test that touches the database
 * opens a fresh Baza and disposes it at the end, so no rows carry over between tests. Rows are
 * written with Baza.Change rather than through a real trigger.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Szpieg_2;
using Xunit;

namespace Szpieg.Tests
{
    public class ChangeTableTests
    {
        private static string[] ColumnsOf(Baza baza, string table)
        {
            // SELECT * fills the column schema even when the table has no rows, so this returns
            // the column names of an empty change table.
            DataTable t = new DataTable();
            new SqlDataAdapter("SELECT * FROM " + table, baza.ConnectionString).Fill(t);
            return t.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
        }

        [Fact]
        public void CreateTableMakesTheColumnsThatAreReadBack()
        {
            using (Baza baza = new Baza())
            {
                foreach (string table in new[] { "tw__Towar", "adr__Ewid", "dok__Dokument" })
                {
                    new Czzd_sz2_Tabela_zmiany(0, table, baza.ConnectionString).CreateTable();
                }

                string[] common = { "Typ", "PK", "NazwaObiektu", "NazwaKolumny", "OldVal", "NewVal", "UpdateDate", "UserName", "PCName", "TransId", "Sent", "Id" };
                // Both sides are sorted, so column order does not matter, but the tw__Towar change
                // table must have exactly these twelve columns, each with the sz2_tw__Towar_
                // prefix.
                Assert.Equal(common.Select(c => "sz2_tw__Towar_" + c).OrderBy(c => c), ColumnsOf(baza, "zzd_sz2_tw__Towar_zmiany").OrderBy(c => c));
                // adr__Ewid gets Parent and ParentID on top of the common columns; dok__Dokument
                // gets DokTyp but no ParentID.
                Assert.Contains("sz2_adr__Ewid_Parent", ColumnsOf(baza, "zzd_sz2_adr__Ewid_zmiany"));
                Assert.Contains("sz2_adr__Ewid_ParentID", ColumnsOf(baza, "zzd_sz2_adr__Ewid_zmiany"));
                Assert.Contains("sz2_dok__Dokument_DokTyp", ColumnsOf(baza, "zzd_sz2_dok__Dokument_zmiany"));
                Assert.DoesNotContain("sz2_dok__Dokument_ParentID", ColumnsOf(baza, "zzd_sz2_dok__Dokument_zmiany"));
            }
        }

        [Fact]
        public void CreateTableKeepsOrRecreatesAndDropRemoves()
        {
            using (Baza baza = new Baza())
            {
                Czzd_sz2_Tabela_zmiany z = new Czzd_sz2_Tabela_zmiany(0, "tw__Towar", baza.ConnectionString);
                // The row is written only after the table exists, since Change would fail on a
                // missing table.
                z.CreateTable();
                baza.Change("tw__Towar", "U", 1, "tw_Nazwa", "a", "b", DateTime.Now);

                // A second CreateTable without an argument keeps the table and its row, while
                // CreateTable(true) rebuilds it empty.
                z.CreateTable();
                Assert.Equal(1, Convert.ToInt32(baza.Scalar("SELECT COUNT(*) FROM zzd_sz2_tw__Towar_zmiany")));
                z.CreateTable(true);
                Assert.Equal(0, Convert.ToInt32(baza.Scalar("SELECT COUNT(*) FROM zzd_sz2_tw__Towar_zmiany")));
                z.Drop();
                Assert.Equal(0, Convert.ToInt32(baza.Scalar("SELECT COUNT(*) FROM sysobjects WHERE name = 'zzd_sz2_tw__Towar_zmiany'")));
                // Dropping a table that is already gone must not throw, or the test fails.
                z.Drop();
            }
        }
    }

    public class TriggerTests
    {
        [Fact]
        public void CreateAndDropTheTrackingTrigger()
        {
            using (Baza baza = new Baza())
            {
                CTable table = new CTable("tw__Towar", "tw_Symbol", baza.ConnectionString, new List<CDBField> { new CDBField("tw_Nazwa", "Nazwa", "", "") });
                // The trigger is built with all three flags false; after Create they are expected
                // to be true.
                CTrigger trigger = new CTrigger(false, false, false, baza.ConnectionString) { Tabela = table };
                // The trigger name uses the zzd_s2_ prefix, not the zzd_sz2_ prefix of the change
                // tables.
                string count = "SELECT COUNT(*) FROM sysobjects WHERE name = 'zzd_s2_tw__Towar' AND type = 'TR'";

                trigger.Create();
                // Create runs twice and must still leave a single trigger, so an existing one is
                // not duplicated.
                trigger.Create();
                Assert.Equal(1, Convert.ToInt32(baza.Scalar(count)));
                Assert.True(trigger.insert && trigger.update && trigger.delete);
                trigger.Drop();
                Assert.Equal(0, Convert.ToInt32(baza.Scalar(count)));

                // Once the only column tracks none of insert, update or delete, Create leaves no
                // trigger.
                table.Columns[0].insert = table.Columns[0].update = table.Columns[0].delete = false;
                trigger.Create();
                Assert.Equal(0, Convert.ToInt32(baza.Scalar(count)));
            }
        }

        [Fact]
        public void SchemaOfAFieldWritesToItsChangeTable()
        {
            // GetSchema only builds text, so no database is needed.
            CDBField field = new CDBField("rb_Numer", "Numer rachunku", "rb_Id", "rb__RachBankowy");

            string schema = field.GetSchema();

            Assert.Contains("insert into zzd_sz2_rb__RachBankowy_zmiany", schema);
            Assert.Contains("sz2_rb__RachBankowy_DokTyp", schema);
            Assert.Contains("sz2_rb__RachBankowy_ParentID", schema);
            Assert.Contains("'rb_Numer'", schema);
            field.insert = field.delete = false;
            // With only update left on, the schema keeps just 'U' in its type check; with nothing
            // on, the schema is empty.
            Assert.Contains("IF @Type IN ('U') AND EXISTS", field.GetSchema());
            field.update = false;
            Assert.Equal("", field.GetSchema());
        }
    }

    public class RecordedChangesTests
    {
        [Fact]
        public void ChangesAreReadMarkedSentAndDeleted()
        {
            using (Baza baza = new Baza())
            {
                CTable table = new CTable("tw__Towar", "tw_Symbol", baza.ConnectionString, new List<CDBField> { new CDBField("tw_Nazwa", "Nazwa", "", "") });
                new Czzd_sz2_Tabela_zmiany(0, "tw__Towar", baza.ConnectionString).CreateTable();
                DateTime when = new DateTime(2026, 12, 1, 10, 30, 0);
                // Two unsent changes: key 1 updated by the default user, and key 2 deleted by
                // another user with a null new value.
                baza.Change("tw__Towar", "U", 1, "tw_Nazwa", "Kawa", "Kawa ziarnista", when);
                baza.Change("tw__Towar", "D", 2, "tw_Nazwa", "Herbata", null, when, "Jan Kowalski");

                List<Czzd_sz2_Tabela_zmiany> changes = table.GetChanges(baza.ConnectionString);
                Assert.Equal(2, changes.Count);
                Czzd_sz2_Tabela_zmiany first = table.GetChangesByMainID(baza.ConnectionString, 1).Single();
                // Typ comes back as a char, TransId as the 1 that Change always writes, and PCName
                // as the fixed name Change writes.
                Assert.Equal('U', first.sz2_Tabela_Typ);
                Assert.Equal(1, first.sz2_Tabela_PK);
                Assert.Equal("tw_Nazwa", first.sz2_Tabela_NazwaKolumny);
                Assert.Equal("Kawa", first.sz2_Tabela_OldVal);
                Assert.Equal("Kawa ziarnista", first.sz2_Tabela_NewVal);
                Assert.Equal(when, first.sz2_Tabela_UpdateDate);
                Assert.Equal("Anna Nowak", first.sz2_Tabela_UserName);
                Assert.Equal("KASA-1", first.sz2_Tabela_PCName);
                Assert.Equal(1, first.sz2_Tabela_TransId);

                // After Sent, key 1 is hidden from the plain reads but still returned when the
                // trailing true asks for sent rows too: GetChanges then counts 2, and without it
                // 1.
                first.Sent();
                Assert.Equal(2, table.GetChangesByMainID(baza.ConnectionString, 2).Single().sz2_Tabela_PK);
                Assert.Empty(table.GetChangesByMainID(baza.ConnectionString, 1));
                Assert.Single(table.GetChangesByMainID(baza.ConnectionString, 1, true));
                Assert.Single(table.GetChanges(baza.ConnectionString));
                Assert.Equal(2, table.GetChanges(baza.ConnectionString, true).Count);

                // Delete removes the row by its Id, so even the read that includes sent rows finds
                // only key 2.
                first.Delete(first.sz2_Tabela_Id);
                Assert.Single(table.GetChanges(baza.ConnectionString, true));
            }
        }

        [Fact]
        public void ChangesByParentIdOnlyForChildTables()
        {
            using (Baza baza = new Baza())
            {
                foreach (string t in new[] { "adr__Ewid", "rb__RachBankowy" })
                {
                    new Czzd_sz2_Tabela_zmiany(0, t, baza.ConnectionString).CreateTable();
                }
                // Key 2 belongs to parent 1, key 3 to parent 2.
                baza.Change("adr__Ewid", "U", 2, "adr_Adres", "ul. Polna 5", "ul. Polna 6", DateTime.Now, parentId: 1);
                baza.Change("adr__Ewid", "U", 3, "adr_Adres", "ul. Leśna 7", "ul. Leśna 8", DateTime.Now, parentId: 2);
                // Both account rows have parent 1 but a different DokTyp; only the DokTyp 1 row is
                // expected back.
                baza.Change("rb__RachBankowy", "I", 1, "rb_Numer", null, "12 1020", DateTime.Now, parentId: 1, dokTyp: 1);
                baza.Change("rb__RachBankowy", "I", 5, "rb_Numer", null, "99 1020", DateTime.Now, parentId: 1, dokTyp: 2);
                CTable adr = new CTable { TableName = "adr__Ewid" };
                CTable rb = new CTable { TableName = "rb__RachBankowy" };

                Czzd_sz2_Tabela_zmiany address = adr.GetChangesByParentID(baza.ConnectionString, 1).Single();
                Assert.Equal(2, address.sz2_Tabela_PK);
                Czzd_sz2_Tabela_zmiany account = rb.GetChangesByParentID(baza.ConnectionString, 1).Single();
                Assert.Equal(1, account.sz2_Tabela_DokTyp);
                // A table with no parent link, tw__Towar here, gives null rather than an empty
                // list.
                Assert.Null(new CTable { TableName = "tw__Towar" }.GetChangesByParentID(baza.ConnectionString, 1));
            }
        }

        [Fact]
        public void DeleteOldDataPurgesOnlyOlderRows()
        {
            using (Baza baza = new Baza())
            {
                CTable table = new CTable { TableName = "tw__Towar" };
                new Czzd_sz2_Tabela_zmiany(0, "tw__Towar", baza.ConnectionString).CreateTable();
                // Rows dated 40 and 29 days back.
                baza.Change("tw__Towar", "U", 1, "tw_Nazwa", "a", "b", DateTime.Now.AddDays(-40));
                baza.Change("tw__Towar", "U", 1, "tw_Nazwa", "b", "c", DateTime.Now.AddDays(-29));

                // A limit of 0 days removes nothing; with 30, the 40-day-old row goes and the
                // 29-day-old one, whose new value is c, stays.
                table.DeleteOldData(0, baza.ConnectionString);
                Assert.Equal(2, table.GetChanges(baza.ConnectionString, true).Count);
                table.DeleteOldData(30, baza.ConnectionString);
                Assert.Equal("c", table.GetChanges(baza.ConnectionString, true).Single().sz2_Tabela_NewVal);
            }
        }
    }

    public class GridTests
    {
        [Fact]
        public void FillDGVShowsDescribedColumnsAndDropsTheOthers()
        {
            // No Baza is needed, because FillDGV works only from the in-memory column list.
            CTable table = new CTable { TableName = "tw__Towar" };
            table.Columns.Add(new CDBField("tw_Nazwa", "Nazwa", "tw_Id", "tw__Towar") { delete = false });
            // The blank description marks this column to be dropped: FillDGV removes it from
            // table.Columns and shows no row for it.
            table.Columns.Add(new CDBField("tw_Opis", " ", "tw_Id", "tw__Towar"));
            table.Columns.Add(new CDBField("tw_Symbol", "Symbol", "tw_Id", "tw__Towar"));
            // AllowUserToAddRows is off, so Rows.Count holds only the filled rows and not the
            // empty new-row line.
            DataGridView grid = new DataGridView { AllowUserToAddRows = false };
            grid.Columns.Add("Nazwa", "Nazwa");
            grid.Columns.Add("Opis", "Opis");
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Insert" });
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Delete" });
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Update" });

            table.FillDGV(grid);

            Assert.Equal(2, grid.Rows.Count);
            // Cells follow the grid's column order: name, description, then the insert, delete and
            // update flags, so delete=false shows as the middle false.
            Assert.Equal(new object[] { "tw_Nazwa", "Nazwa", true, false, true }, grid.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
            Assert.Equal("tw_Symbol", grid.Rows[1].Cells[0].Value);
            Assert.Equal(new[] { "tw_Nazwa", "tw_Symbol" }, table.Columns.Select(c => c.FNazwa));
        }
    }
}
