/*
 * Builds HTML reports with HTMLReport over change tables in a fresh Baza and checks what they
 * show. A report without a filter marks every change it reports as sent, so repeating it gives an
 * empty string. A report with a FiltrView picks changes by date range, user pattern, kind and its
 * other settings, and leaves them unsent. The cases are a plain table, a document table with a
 * position table, and a contractor table with several child tables.
 */
using System;
using System.Collections.Generic;
using Szpieg_2;
using Xunit;

namespace Szpieg.Tests
{
    public class ReportTests
    {
        private static CTable Towary(Baza baza)
        {
            CDBField nazwa = new CDBField("tw_Nazwa", "Nazwa towaru", "", "");
            // Updates of tw_Opis are switched off for the report, so its recorded update must not
            // appear.
            CDBField opis = new CDBField("tw_Opis", "Opis towaru", "", "") { update = false };
            new Czzd_sz2_Tabela_zmiany(0, "tw__Towar", baza.ConnectionString).CreateTable();
            return new CTable("tw__Towar", "tw_Symbol", baza.ConnectionString, new List<CDBField> { nazwa, opis });
        }

        [Fact]
        public void PlainTableReportNamesObjectsAndMarksChangesSent()
        {
            using (Baza baza = new Baza())
            {
                CTable table = Towary(baza);
                baza.Change("tw__Towar", "U", 1, "tw_Nazwa", "Kawa", "Kawa ziarnista", DateTime.Now);
                baza.Change("tw__Towar", "U", 1, "tw_Opis", "Arabika", "Robusta", DateTime.Now);
                baza.Change("tw__Towar", "D", 99, "tw_Nazwa", "Sol", null, DateTime.Now, "Jan Kowalski");

                string html = new HTMLReport(table, new CSSStyle()).GetReport(baza.ConnectionString);

                // No change carries an object name, so the KAWA-01 heading for key 1 has to be
                // read from the database.
                Assert.Contains(">KAWA-01</p>", html);
                Assert.Contains("<td>Nazwa towaru</td><td>Aktualizacja</td><td>Kawa</td><td>Kawa ziarnista</td><td>Anna Nowak</td><td>KASA-1</td>", html);
                Assert.DoesNotContain("Robusta", html);
                // The deleted key 99 gets the deleted-item heading, compared HTML-encoded because
                // it holds non-ASCII letters.
                Assert.Contains(System.Net.WebUtility.HtmlEncode("Usunięty element") + "</p>", html);
                // A deleted row shows an empty cell for its null new value.
                Assert.Contains("<td>Usunięcie</td><td>Sol</td><td></td><td>Jan Kowalski</td>", html);
                // The tw_Opis update was not reported and so not marked sent. It is the one change
                // left, yet the next report is still empty.
                Assert.Single(table.GetChanges(baza.ConnectionString));
                Assert.Equal("", new HTMLReport(table, new CSSStyle()).GetReport(baza.ConnectionString));
            }
        }

        [Fact]
        public void FilteredReportChoosesChangesAndLeavesThemUnsent()
        {
            using (Baza baza = new Baza())
            {
                CTable table = Towary(baza);
                baza.Change("tw__Towar", "U", 1, "tw_Nazwa", "Kawa", "Kawa ziarnista", DateTime.Now);
                baza.Change("tw__Towar", "I", 1, "tw_Opis", null, "Arabika", DateTime.Now);
                // Each of these differs in one way from what the first filter accepts: kind I,
                // another user, or a date ten days back.
                baza.Change("tw__Towar", "U", 2, "tw_Nazwa", "Herbata", "Herbata czarna", DateTime.Now, "Jan Kowalski");
                baza.Change("tw__Towar", "U", 3, "tw_Nazwa", "Cukier", "Cukier bialy", DateTime.Now.AddDays(-10));
                HTMLReport report = new HTMLReport(table, new CSSStyle());

                // Accepts only yesterday and today, users matching the default user's name, and
                // kind U; kinds go in as a quoted SQL list.
                string html = report.GetReport(baza.ConnectionString, new FiltrView(baza.ConnectionString, DateTime.Today.AddDays(-1), DateTime.Today, "Anna%", 0, "'U'"));

                Assert.Contains("Kawa ziarnista", html);
                Assert.DoesNotContain("Arabika", html);
                Assert.DoesNotContain("Herbata", html);
                Assert.DoesNotContain("Cukier", html);
                // A wider filter, with an empty user pattern and a range around ten days back,
                // finds the old change.
                Assert.Contains("Cukier bialy", report.GetReport(baza.ConnectionString, new FiltrView(baza.ConnectionString, DateTime.Today.AddDays(-11), DateTime.Today.AddDays(-9), "", 0, "'U','I'")));
                // Filtered reports mark nothing sent, so all four changes are still unsent.
                Assert.Equal(4, table.GetChanges(baza.ConnectionString).Count);
            }
        }

        [Fact]
        public void DocumentReportWithPositions()
        {
            using (Baza baza = new Baza())
            {
                new Czzd_sz2_Tabela_zmiany(0, "dok__Dokument", baza.ConnectionString).CreateTable();
                new Czzd_sz2_Tabela_zmiany(0, "dok_Pozycja", baza.ConnectionString).CreateTable();
                CDokTable faktury = new CDokTable("dok__Dokument", "dok_NrPelny", baza.ConnectionString, new List<CDBField> { new CDBField("dok_WartBrutto", "Wartość brutto", "", "") }, 2);
                CTable pozycje = new CTable("dok_Pozycja", "ob_Id", baza.ConnectionString, new List<CDBField> { new CDBField("ob_Ilosc", "Ilość", "", "") });
                // Document changes carry their DokTyp and their own object name; the position
                // points at document 1 through its ParentID.
                baza.Change("dok__Dokument", "U", 1, "dok_WartBrutto", "100.00", "123.00", DateTime.Now, dokTyp: 2, objectName: "FS 1/2026");
                baza.Change("dok_Pozycja", "U", 1, "ob_Ilosc", "1", "2", DateTime.Now, parentId: 1, objectName: "KAWA-01");
                baza.Change("dok__Dokument", "D", 7, "dok_WartBrutto", "80.00", null, DateTime.Now, dokTyp: 2, objectName: "FS 7/2026");
                baza.Change("dok__Dokument", "U", 3, "dok_WartBrutto", "1", "2", DateTime.Now, dokTyp: 11, objectName: "WZ 1/2026");
                // The DokTyp 11 row is explicitly set unsent; it must still be left out because
                // the report is built for DokTyp 2.
                baza.Execute("UPDATE zzd_sz2_dok__Dokument_zmiany SET sz2_dok__Dokument_Sent = 0 WHERE sz2_dok__Dokument_DokTyp = 11");
                FiltrView filtr = new FiltrView(baza.ConnectionString, DateTime.Today, DateTime.Today, "Anna%", 1, "'U','D'");

                string filtered = new HTMLReport(faktury, new CSSStyle(), pozycje).GetReport(baza.ConnectionString, filtr);
                // The constructor taking one child table and the one taking a list must give the
                // same position rows.
                string filteredChilds = new HTMLReport(faktury, new CSSStyle(), new List<CTable> { pozycje }).GetReport(baza.ConnectionString, filtr);
                string html = new HTMLReport(faktury, new CSSStyle(), pozycje).GetReport(baza.ConnectionString);

                Assert.Contains("<td>KAWA-01</td><td>Ilość</td>", filtered);
                Assert.DoesNotContain("FS 7/2026", filtered);
                Assert.Contains("<td>KAWA-01</td><td>Ilość</td>", filteredChilds);

                Assert.Contains(">FS 1/2026</p>", html);
                Assert.Contains("<td>Wartość brutto</td><td>Aktualizacja</td><td>100.00</td><td>123.00</td>", html);
                // Positions get an extra header column ahead of the field columns.
                Assert.Contains("<th>Pozycja</th>", html);
                Assert.Contains("<td>KAWA-01</td><td>Ilość</td><td>Aktualizacja</td><td>1</td><td>2</td>", html);
                Assert.Contains(">FS 7/2026</p>", html);
                Assert.DoesNotContain("WZ 1/2026", html);
                // The unfiltered report also marked the position changes sent, so a report made
                // afterwards is empty.
                Assert.Empty(pozycje.GetChanges(baza.ConnectionString));
                Assert.Equal("", new HTMLReport(faktury, new CSSStyle(), new List<CTable> { pozycje }).GetReport(baza.ConnectionString));
            }
        }

        [Fact]
        public void ContractorReportWithChildTables()
        {
            using (Baza baza = new Baza())
            {
                foreach (string t in new[] { "kh__Kontrahent", "adr__Ewid", "rb__RachBankowy" })
                {
                    new Czzd_sz2_Tabela_zmiany(0, t, baza.ConnectionString).CreateTable();
                }
                // This table is built with -1 as its DokTyp; the children are linked through
                // ParentID.
                CDokTable kontrahenci = new CDokTable("kh__Kontrahent", "kh_Symbol", baza.ConnectionString, new List<CDBField> { new CDBField("kh_Symbol", "Symbol", "", "") }, -1);
                List<CTable> childs = new List<CTable>
                {
                    new CTable("adr__Ewid", "adr_Nazwa", baza.ConnectionString, new List<CDBField> { new CDBField("adr_Adres", "Ulica", "", "") }),
                    new CTable("rb__RachBankowy", "rb_Numer", baza.ConnectionString, new List<CDBField> { new CDBField("rb_Numer", "Numer rachunku", "", "") })
                };
                baza.Change("kh__Kontrahent", "U", 1, "kh_Symbol", "ALF", "ALFA", DateTime.Now);
                // Contractor 1 has its own change, an address change and a bank account insert;
                // contractor 2 has only an address change.
                baza.Change("adr__Ewid", "U", 2, "adr_Adres", "ul. Polna 5", "ul. Polna 6", DateTime.Now, parentId: 1);
                baza.Change("adr__Ewid", "U", 3, "adr_Adres", "ul. Boczna 7", "ul. Boczna 8", DateTime.Now, parentId: 2);
                baza.Change("rb__RachBankowy", "I", 1, "rb_Numer", null, "12 1020", DateTime.Now, parentId: 1, dokTyp: 1);

                // With only kind I, just the bank account insert shows; the contractor's own
                // update and contractor 2's address stay out.
                string filtered = new HTMLReport(kontrahenci, new CSSStyle(), childs).GetReport(baza.ConnectionString, new FiltrView(baza.ConnectionString, DateTime.Today, DateTime.Today, "Anna%", 0, "'I'"));
                string html = new HTMLReport(kontrahenci, new CSSStyle(), childs).GetReport(baza.ConnectionString);

                Assert.Contains("<td>Rachunek bankowy</td>", filtered);
                Assert.DoesNotContain("ALF<", filtered);
                Assert.DoesNotContain("BETA", filtered);

                // Contractor 1's own change and its two child changes fall under one heading,
                // which must appear exactly once.
                Assert.Equal(1, html.Split(new[] { ">ALFA</p>" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("<td>Symbol</td><td>Aktualizacja</td><td>ALF</td><td>ALFA</td>", html);
                Assert.Contains("<td>Adres</td><td>Ulica</td><td>Aktualizacja</td><td>ul. Polna 5</td><td>ul. Polna 6</td>", html);
                Assert.Contains("<td>Rachunek bankowy</td><td>Numer rachunku</td><td>Dodanie</td><td></td><td>12 1020</td>", html);
                // Contractor 2 gets a heading of its own from its address change alone.
                Assert.Contains(">BETA</p>", html);
                Assert.Contains("ul. Boczna 8", html);
                Assert.Equal("", new HTMLReport(kontrahenci, new CSSStyle(), childs).GetReport(baza.ConnectionString));
            }
        }
    }
}
