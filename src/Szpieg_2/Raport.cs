/*
 * Builds HTML reports of recorded data changes from per-table change logs named
 * zzd_sz2_<table>_zmiany, and stores the application's settings as XML. GetReport picks one of
 * three builders depending on which constructor was used. Each builder first collects the distinct
 * keys of changed records, then for each key fetches a display header and its change rows through
 * CTable or CDokTable and renders them as table rows coloured by CSSStyle. In unfiltered mode
 * every rendered change is marked as sent, so the next unfiltered run skips it. SaveReport and
 * LoadReport pass report text through CryptorEngine, and Configuration falls back to default
 * settings whenever reading fails.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Specialized;

namespace Szpieg_2
{
    /// <summary>
    /// Holds the table descriptions to report on and the style, and turns the logged changes into
    /// one HTML page. The fields that are set decide which builder GetReport runs, so each instance
    /// is meant to be built with one of the three constructors and then queried with GetReport.
    /// </summary>
    public class HTMLReport
    {
        /// <summary>
        /// In single-table mode this is the reported table. In document mode it is the optional
        /// item table, whose changes are found by parent ID. In child mode it stays null.
        /// </summary>
        private CTable Tabela;
        /// <summary>
        /// Document header table, used by both document builders. It is null in single-table mode,
        /// which is what lets GetReport choose GetReportStd.
        /// </summary>
        private CDokTable TabelaDok;
        /// <summary>
        /// Child tables reported under each document. A non-null list takes priority over every
        /// other field in GetReport.
        /// </summary>
        private List<CTable> Childs;

        public string Tytul;
        /// <summary>
        /// Attribute strings inserted verbatim into the generated tags, after a space, e.g.
        /// "&lt;table " + StyleTable + "&gt;".
        /// </summary>
        private CSSStyle Styl;

        /// <summary>
        /// Single-table mode: TabelaDok and Childs stay null, so GetReport routes to GetReportStd.
        /// </summary>
        public HTMLReport(CTable T, CSSStyle _Styl)
        {
            Tabela = T;
            Styl = _Styl;
        }
        /// <summary>
        /// Document mode. With Pozycje null, only the document's own changes are reported. With an
        /// item table, each document is followed by a table of its item changes.
        /// </summary>
        public HTMLReport(CDokTable T, CSSStyle _Styl, CTable Pozycje = null)
        {
            TabelaDok = T;
            Tabela = Pozycje;
            Styl = _Styl;
        }

        /// <summary>
        /// Child mode: Tabela stays null, and GetReportChild walks every table in _Childs for each
        /// document key.
        /// </summary>
        public HTMLReport(CDokTable T, CSSStyle _Styl, List<CTable> _Childs)
        {
            TabelaDok = T;
            Childs = _Childs;
            Styl = _Styl;
        }

        /// <summary>
        /// Returns a complete HTML page, or "" when nothing was rendered. With F null it reports
        /// only unsent changes and marks them sent. With F given it reports changes matching the
        /// filter and leaves their sent state untouched.
        /// </summary>
        public string GetReport(string Cstr, FiltrView F = null)
        {
            string Result = "";
            // The dispatch order matters: Childs wins even if Tabela is also set, and a TabelaDok
            // always leads to GetReportDok unless Childs is set.
            if (Childs != null)
            {
                Result = GetReportChild(Cstr, F);
            }
            else
                if ((Tabela != null) && (TabelaDok == null))
                {
                    Result = GetReportStd(Cstr, F);
                }
                else
                {
                    Result = GetReportDok(Cstr, F);
                }
            // A page whose records were all filtered out still holds the html/body wrapper and
            // maybe headers. Without a single cell it is reduced to "", so callers can test for an
            // empty string instead of parsing HTML.
            if (!Result.Contains("</td>"))
                Result = "";

            return(Result);
        }

        /// <summary>
        /// Reports changes of one table: it finds the keys with logged changes, then renders one
        /// header and one change table per key, skipping change kinds the column is not configured
        /// to report.
        /// </summary>
        private string GetReportStd(string Cstr, FiltrView F = null)
        {
            string Report = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"> <title>Szpieg</title></head><body>";

            // True in filtered mode. It is passed to GetChangesByMainID and stops Change.Sent(),
            // so browsing history never consumes unsent changes.
            bool s = false;
            string Where = "";
            if (F != null)
            {
                // The lower bound OD is inclusive and the upper bound is DO plus one day,
                // exclusive, so the whole last day counts. If OD and DO fall on the same day, the
                // window runs from that day's midnight to the next midnight, with both dates
                // written as yyyyMMdd literals.
                Where = Where + "AND " + "sz2_" + Tabela.TableName + "_UpdateDate" + " >= '" + F.OD.ToString("yyyyMMdd") + "' AND " + "sz2_" + Tabela.TableName + "_UpdateDate" + "<'" + F.DO.AddDays(1).ToString("yyyyMMdd") + "'";
                // The user name goes in as the @Pracownik parameter with LIKE, so any wildcard
                // characters in F.Pracownik act as a pattern.
                if (F.Pracownik != "")
                    Where = Where + "AND " + "sz2_" + Tabela.TableName + "_UserName" + " LIKE @Pracownik ";
                if (F.TransType != "")
                    Where = Where + "AND " + "sz2_" + Tabela.TableName + "_Typ" + " IN (" + F.TransType + ")";
                // The contractor filter applies only to the document table. It keeps documents
                // where the contractor is either the payer or the recipient.
                if (Tabela.TableName == "dok__Dokument")
                    if (F.Kontrahent > 0)
                        Where = Where + "AND " + "sz2_" + Tabela.TableName + "_PK" + " IN (SELECT " + Tabela.KeyColumn + " FROM " + Tabela.TableName + " WHERE dok_PlatnikId=" + F.Kontrahent + " OR dok_OdbiorcaId=" + F.Kontrahent + ")";

                s = true;
            }

            string Slct;
            // Unfiltered mode selects keys having any change with Sent NULL or 0. Filtered mode
            // ignores the sent state and relies on PK>0 as a base condition, so every Where clause
            // can start with AND.
            if (F == null)
                Slct = "SELECT distinct " + "sz2_" + Tabela.TableName + "_PK" + " FROM " + "zzd_" + "sz2_" + Tabela.TableName + "_zmiany" + " where " + "sz2_" + Tabela.TableName + "_Sent" + " IS NULL OR " + "sz2_" + Tabela.TableName + "_Sent" + "=0";
            else
                Slct = "SELECT distinct " + "sz2_" + Tabela.TableName + "_PK" + " FROM " + "zzd_" + "sz2_" + Tabela.TableName + "_zmiany" + " where " + "sz2_" + Tabela.TableName + "_PK" + ">0 " + Where;

            SqlConnection sqlConnection = new SqlConnection(Cstr);
            DataTable dt = new DataTable();

            sqlConnection.Open();
            SqlDataAdapter Sda = new SqlDataAdapter(Slct, sqlConnection);
            // The parameter is added whenever a filter exists, even when the query text has no
            // @Pracownik; a null name becomes "".
            if (F != null)
                Sda.SelectCommand.Parameters.AddWithValue("@Pracownik", F.Pracownik ?? "");
            // The finally block closes the connection even when the query fails. The exception
            // still reaches the caller of GetReport.
            try
            {
                Sda.Fill(dt);
            }
            finally
            {
                sqlConnection.Close();
            }

            // No changed records gives "" at once, without the html wrapper.
            if (dt.Rows.Count == 0)
                return "";

            List<Czzd_sz2_Tabela_zmiany> changes = new List<Czzd_sz2_Tabela_zmiany>();

            int rec;
            string oldv;
            string newv;
            string updatedby;
            string PCName;
            DateTime uDate;
            string TransName;

            string TableTitle = "";
            string Naglowek = "Usunięty element";
            string Text = "";
            for (int i = 0; i < dt.Rows.Count; i++) // szukaj wszystkich unikalnych wystąpień w tabeli zmian
            {
                Text = "";
                Naglowek = "Usunięty element";
                try
                {
                    // Keys that are not integers, including NULL (whose ToString is ""), are
                    // skipped rather than aborting the report.
                    rec = Int32.Parse(dt.Rows[i][0].ToString());
                }
                catch
                {
                    continue;
                }
                // Change rows for this record come from the table object, not from the query
                // above. This is why the kind filter is checked again below.
                changes = Tabela.GetChangesByMainID(Cstr, rec, s);
                if (changes.Count == 0)
                    continue;
                // Looks up the record's current display value. A deleted record returns no row, so
                // the header stays "Usunięty element".
                string FindT = "SELECT " + Tabela.UIKeyColumn + " FROM " + Tabela.TableName + " WHERE " + Tabela.GetKey(Cstr) + "=" + rec;

                SqlConnection sqlConnection1 = new SqlConnection(Cstr);
                DataTable dt1 = new DataTable();

                // Sda1 is bound to sqlConnection1, which Fill opens and closes by itself when it
                // is closed. The Open and Close here act on sqlConnection.
                sqlConnection.Open();
                SqlDataAdapter Sda1 = new SqlDataAdapter(FindT, sqlConnection1);
                // Lookup errors are swallowed, leaving dt1 empty, so a failed lookup looks the
                // same as a deleted record.
                try
                {
                    Sda1.Fill(dt1);
                }
                catch
                {
                }
                sqlConnection.Close();

                if (dt1.Rows.Count > 0)
                {
                    Naglowek = dt1.Rows[0][0].ToString();
                }
                // The header comes from database data and is HTML-encoded. The values, user and
                // station below are encoded the same way.
                Text = Text + "<p " + Styl.StyleP + ">" + System.Net.WebUtility.HtmlEncode(Naglowek) + "</p>" ;
                Text = Text + "<p>";
                Text = Text + "<table " + Styl.StyleTable + ">";
                Text = Text + "<tr " + Styl.StyleTH + "><th>Opis</th><th>Rodzaj</th><th>Stara wartość</th><th>Nowa wartość</th><th>Użytkownik</th><th>Stacja robocza</th><th>Data</th><th>Godzina</th></tr>" ;

                foreach (Czzd_sz2_Tabela_zmiany Change in changes)
                {
                    // Column metadata supplies the description shown in the first cell and the
                    // per-kind flags (update, insert, delete) that decide which changes are shown.
                    CDBField f = Tabela.GetColumn(Change.sz2_Tabela_NazwaKolumny);
                    TableTitle = f.FOpis;
                    oldv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_OldVal);
                    newv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_NewVal);
                    updatedby = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_UserName);
                    PCName = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_PCName);
                    uDate = Change.sz2_Tabela_UpdateDate;
                    string Skladnia = Styl.StyleRowDefault;
                    // 'U' is an update and 'I' an insert. Every other letter is treated as a
                    // delete.
                    if (Change.sz2_Tabela_Typ == 'U')
                    {
                        TransName = "Aktualizacja";
                        // In filtered mode a kind missing from TransType is dropped. For example,
                        // with TransType "'U'", inserts and deletes are skipped here.
                        if (F != null && !F.TransType.Contains("U"))
                            continue;
                        // Columns configured not to report updates are skipped. A skipped change
                        // is not marked sent, so it is fetched again on the next unfiltered run.
                        if(!f.update)
                            continue;
                        Skladnia = Styl.StyleRowUpdate;
                    }
                    else
                        if (Change.sz2_Tabela_Typ == 'I')
                        {
                            TransName = "Dodanie";
                            if (F != null && !F.TransType.Contains("I"))
                                continue;
                            if (!f.insert)
                                continue;
                            Skladnia = Styl.StyleRowInsert;
                        }
                    else
                        {
                            TransName = "Usunięcie";
                            if (F != null && !F.TransType.Contains("D"))
                                continue;
                            if(!f.delete)
                                continue;
                            Skladnia = Styl.StyleRowDelete;

                        }

                    Text=Text + "<tr " + Skladnia + "><td>" + TableTitle + "</td><td>" + TransName + "</td><td>" + oldv + "</td><td>" + newv + "</td><td>" + updatedby + "</td><td>" + PCName + "</td><td>" + uDate.ToShortDateString() + "</td><td>" + uDate.ToShortTimeString() + "</td></tr>";
                    // Marking happens right after the row is rendered, so only changes that
                    // actually appear in the report are consumed.
                    if (!s) // nie zapisuj w raporcie wysłanych!
                        Change.Sent();
                }
                Text = Text + "</table>";
                Text = Text + "</p>";
                // A record whose changes were all skipped adds nothing, not even its header.
                if (Text.Contains("</td>"))
                    Report = Report + Text;
            }
            return (Report + "</body></html>") ;
        }

        /// <summary>
        /// Reports changes of the document table and, when Tabela is set, the item changes linked
        /// to each document by parent ID. Keys come only from the document change log, so item
        /// changes are reported only under documents that have their own log entries.
        /// </summary>
        private string GetReportDok(string Cstr, FiltrView F = null)
        {
            string Report = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"> <title>Szpieg</title></head><body>";

            bool s = false;
            string Where = "";
            if (F != null)
            {
                Where = Where + "AND " + "sz2_" + TabelaDok.TableName + "_UpdateDate" + " >= '" + F.OD.ToString("yyyyMMdd") + "' AND " + "sz2_" + TabelaDok.TableName + "_UpdateDate" + " <'" + F.DO.AddDays(1).ToString("yyyyMMdd") + "'";
                if (F.Pracownik != "")
                    Where = Where + "AND " + "sz2_" + TabelaDok.TableName + "_UserName" + " LIKE @Pracownik ";
                if (F.TransType != "")
                    Where = Where + "AND " + "sz2_" + TabelaDok.TableName + "_Typ" + " IN (" + F.TransType + ")";
                if (TabelaDok.TableName == "dok__Dokument")
                    if (F.Kontrahent > 0)
                        Where = Where + "AND " + "sz2_" + TabelaDok.TableName + "_PK" + " IN (SELECT " + TabelaDok.KeyColumn + " FROM " + TabelaDok.TableName + " WHERE dok_PlatnikId=" + F.Kontrahent + " OR dok_OdbiorcaId=" + F.Kontrahent + ")";

                s = true;
            }
            string SelectCon = "";
            // A DokTyp of -1 means no type restriction. Any other value restricts the keys to that
            // type; for example, 2 gives "sz2_<table>_DokTyp=2 AND ".
            if (TabelaDok.DokTyp != -1)
            {
                SelectCon = "sz2_" + TabelaDok.TableName + "_DokTyp" + "=" + TabelaDok.DokTyp + " AND ";
            }

            string Slct;
            // The sent test is in parentheses so that the type condition applies to both the NULL
            // and the 0 case.
            if (F == null)
                Slct = "SELECT distinct " + "sz2_" + TabelaDok.TableName + "_PK" + " FROM " + "zzd_" + "sz2_" + TabelaDok.TableName + "_zmiany" + " where " + SelectCon + " (sz2_" + TabelaDok.TableName + "_Sent" + " IS NULL OR " + "sz2_" + TabelaDok.TableName + "_Sent" + "=0)";
            else
                Slct = "SELECT distinct " + "sz2_" + TabelaDok.TableName + "_PK" + " FROM " + "zzd_" + "sz2_" + TabelaDok.TableName + "_zmiany" + " where " + SelectCon + " sz2_" + TabelaDok.TableName + "_PK" + ">0 " + Where;

            SqlConnection sqlConnection = new SqlConnection(Cstr);
            DataTable dt = new DataTable();

            sqlConnection.Open();
            SqlDataAdapter Sda = new SqlDataAdapter(Slct, sqlConnection);
            if (F != null)
                Sda.SelectCommand.Parameters.AddWithValue("@Pracownik", F.Pracownik ?? "");
            try
            {
                Sda.Fill(dt);
            }
            finally
            {
                sqlConnection.Close();
            }

            if (dt.Rows.Count == 0)
                return "";

            List<Czzd_sz2_Tabela_zmiany> changes = new List<Czzd_sz2_Tabela_zmiany>();
            List<Czzd_sz2_Tabela_zmiany> childChanges = new List<Czzd_sz2_Tabela_zmiany>();

            int rec;
            string oldv;
            string newv;
            string updatedby;
            string PCName;
            DateTime uDate;
            string TransName;

            string TableTitle = "";
            string Naglowek = "Usunięty element";
            string Text = "";
            for (int i=0;i<dt.Rows.Count;i++) // szukaj wszystkich unikalnych wystąpień w tabeli zmian
            {
                Text = "";
                try
                {
                    rec=Int32.Parse(dt.Rows[i][0].ToString());
                }
                catch
                {
                    continue;
                }
                changes = TabelaDok.GetChangesByMainID(Cstr, rec, s);
                // childChanges is only refreshed when an item table exists; otherwise it stays the
                // empty list created above.
                if (Tabela != null)
                    childChanges = Tabela.GetChangesByParentID(Cstr, rec, s);

                // A record is skipped only when neither the document nor its items have changes to
                // report.
                if ((changes.Count == 0) && (childChanges.Count == 0))
                    continue;
                string FindT = "SELECT " + TabelaDok.UIKeyColumn + " FROM " + TabelaDok.TableName + " WHERE " + TabelaDok.GetKey(Cstr) + "=" + rec;

                SqlConnection sqlConnection1 = new SqlConnection(Cstr);
                DataTable dt1 = new DataTable();

                sqlConnection.Open();

                SqlDataAdapter Sda1 = new SqlDataAdapter(FindT, sqlConnection1);
                try
                {
                    Sda1.Fill(dt1);
                }
                catch
                {
                }
                sqlConnection.Close();
                    
                if (dt1.Rows.Count > 0)
                {
                    Naglowek = dt1.Rows[0][0].ToString();
                }
                else
                {
                    // When the document no longer exists, the header falls back to the object name
                    // stored in the change log. MAX reduces the rows to a single name.
                    FindT = "SELECT MAX(" + "sz2_" + TabelaDok.TableName + "_NazwaObiektu" + ")" + " FROM " + "zzd_" + "sz2_" + TabelaDok.TableName + "_zmiany" + " WHERE " + "sz2_" + TabelaDok.TableName + "_PK" + "=" + rec;
                    sqlConnection.Open();
                    Sda1 = new SqlDataAdapter(FindT, sqlConnection1);
                    dt1 = new DataTable();
                    try
                    {
                        Sda1.Fill(dt1);
                    }
                    catch
                    {
                    }
                    // An aggregate query without GROUP BY returns one row, so Rows[0] exists after
                    // a successful fill; the value is "" when no name was logged.
                    Naglowek = dt1.Rows[0].ItemArray[0].ToString();
                    sqlConnection.Close();

                }

                // The document's header and change table are written only when the document itself
                // has changes. Item changes alone produce only the item table.
                if (changes.Count > 0)
                {
                    Text = Text + "<p " + Styl.StyleP + ">" + System.Net.WebUtility.HtmlEncode(Naglowek) + "</p>";
                    Text = Text + "<p>";
                    Text = Text + "<table " + Styl.StyleTable + ">";
                    Text = Text + "<tr " + Styl.StyleTH + "><th>Opis</th><th>Rodzaj</th><th>Stara wartość</th><th>Nowa wartość</th><th>Użytkownik</th><th>Stacja robocza</th><th>Data</th><th>Godzina</th></tr>";

                    foreach (Czzd_sz2_Tabela_zmiany Change in changes)
                    {
                        CDBField f = TabelaDok.GetColumn(Change.sz2_Tabela_NazwaKolumny);
                        TableTitle = f.FOpis;
                        oldv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_OldVal);
                        newv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_NewVal);
                        updatedby = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_UserName);
                        PCName = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_PCName);
                        uDate = Change.sz2_Tabela_UpdateDate;
                        string Skladnia = Styl.StyleRowDefault;
                        if (Change.sz2_Tabela_Typ == 'U')
                        {
                            TransName = "Aktualizacja";
                            if (F != null && !F.TransType.Contains("U"))
                                continue;
                            if (!f.update)
                                continue;
                            Skladnia = Styl.StyleRowUpdate;
                        }
                        else
                            if (Change.sz2_Tabela_Typ == 'I')
                        {
                            TransName = "Dodanie";
                            if (F != null && !F.TransType.Contains("I"))
                                continue;
                            if (!f.insert)
                                continue;
                            Skladnia = Styl.StyleRowInsert;
                        }
                        else
                        {
                            TransName = "Usunięcie";
                            if (F != null && !F.TransType.Contains("D"))
                                continue;
                            if (!f.delete)
                                continue;
                            Skladnia = Styl.StyleRowDelete;

                        }

                        Text = Text + "<tr " + Skladnia + "><td>" + TableTitle + "</td><td>" + TransName + "</td><td>" + oldv + "</td><td>" + newv + "</td><td>" + updatedby + "</td><td>" + PCName + "</td><td>" + uDate.ToShortDateString() + "</td><td>" + uDate.ToShortTimeString() + "</td></tr>";
                        if (!s) // nie zapisuj w raporcie wysłanych!
                            Change.Sent();
                    }
                    Text = Text + "</table>";
                    Text = Text + "</p>";
                    if (Text.Contains("</td>"))
                        Report = Report + Text;
                }

                // The continue only skips the rest of this block, because it is the last step of
                // the loop body.
                if (Tabela != null)
                {
                    if (childChanges.Count == 0)
                        continue;
                    // Text is reset here, so the item table does not repeat the document section
                    // already added to Report.
                    Text = "<table " + Styl.StyleTable + ">";
                    // The extra first column shows which item or object the change belongs to.
                    Text = Text + "<tr " + Styl.StyleTH + "><th>Pozycja</th><th>Opis</th><th>Rodzaj</th><th>Stara wartość</th><th>Nowa wartość</th><th>Użytkownik</th><th>Stacja robocza</th><th>Data</th><th>Godzina</th></tr>";

                    foreach (Czzd_sz2_Tabela_zmiany Change in childChanges)
                    {
                        CDBField f = Tabela.GetColumn(Change.sz2_Tabela_NazwaKolumny);
                        // Changes of columns the item table does not describe are left out.
                        if (f == null)
                            continue;
                        TableTitle = f.FOpis;
                        oldv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_OldVal);
                        newv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_NewVal);
                        updatedby = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_UserName);
                        PCName = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_PCName);
                        uDate = Change.sz2_Tabela_UpdateDate;
                        string Skladnia = Styl.StyleRowDefault;
                        if (Change.sz2_Tabela_Typ == 'U')
                        {
                            TransName = "Aktualizacja";
                            if (F != null && !F.TransType.Contains("U"))
                                continue;
                            if(!f.update)
                                continue;
                            Skladnia = Styl.StyleRowUpdate;
                        }
                        else
                            if (Change.sz2_Tabela_Typ == 'I')
                        {
                            TransName = "Dodanie";
                            if (F != null && !F.TransType.Contains("I"))
                                continue;
                            if (!f.insert)
                                continue;
                            Skladnia = Styl.StyleRowInsert;
                        }
                        else
                        {
                            TransName = "Usunięcie";
                            if (F != null && !F.TransType.Contains("D"))
                                continue;
                            if (!f.delete)
                                continue;
                            Skladnia = Styl.StyleRowDelete;

                        }
                        // Item changes without an object name are labelled "Adres" before
                        // rendering. This changes the in-memory change object as well.
                        if (Change.sz2_Tabela_NazwaObiektu == "")
                            Change.sz2_Tabela_NazwaObiektu = "Adres";

                        Text = Text + "<tr " + Skladnia + "><td>" + System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_NazwaObiektu) + "</td><td>" + TableTitle + "</td><td>" + TransName + "</td><td>" + oldv + "</td><td>" + newv + "</td><td>" + updatedby + "</td><td>" + PCName + "</td><td>" + uDate.ToShortDateString() + "</td><td>" + uDate.ToShortTimeString() + "</td></tr>";
                        if (!s) // nie zapisuj w raporcie wysłanych!
                            Change.Sent();
                    }
                    Text = Text + "</table>";
                    Text = Text + "</p>";
                    if (Text.Contains("</td>"))
                    Report = Report + Text;

                }

            }
            return Report + "</body></html>";
        }


        /// <summary>
        /// Reports each document together with changes from every table in Childs. Unlike
        /// GetReportDok, a document is listed when only a child changed, because child parent IDs
        /// are joined into the key query.
        /// </summary>
        private string GetReportChild(string Cstr, FiltrView F = null)
        {
            string Report = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"> <title>Szpieg</title></head><body>";

            bool s = false;
            string Where = "";
            if (F != null)
            {
                // This Where is built for the document log only. The contractor filter of the
                // other builders is not applied here.
                Where = Where + "AND " + "sz2_" + TabelaDok.TableName + "_UpdateDate" + " >= '" + F.OD.ToString("yyyyMMdd") + "' AND " + "sz2_" + TabelaDok.TableName + "_UpdateDate" + " <'" + F.DO.AddDays(1).ToString("yyyyMMdd") + "'";
                if (F.Pracownik != "")
                    Where = Where + "AND " + "sz2_" + TabelaDok.TableName + "_UserName" + " LIKE @Pracownik ";
                if (F.TransType != "")
                    Where = Where + "AND " + "sz2_" + TabelaDok.TableName + "_Typ" + " IN (" + F.TransType + ")";
                s = true;
            }

            string SelectCon = "";
            if (TabelaDok.DokTyp != -1)
            {
                SelectCon = "sz2_" + TabelaDok.TableName + "_DokTyp" + "=" + TabelaDok.DokTyp + " AND ";
            }

            string Slct;
            if (F == null)
                Slct = "SELECT distinct " + "sz2_" + TabelaDok.TableName + "_PK" + " FROM " + "zzd_" + "sz2_" + TabelaDok.TableName + "_zmiany" + " where " + SelectCon + " (sz2_" + TabelaDok.TableName + "_Sent" + " IS NULL OR " + "sz2_" + TabelaDok.TableName + "_Sent" + "=0)";
            else
                Slct = "SELECT distinct " + "sz2_" + TabelaDok.TableName + "_PK" + " FROM " + "zzd_" + "sz2_" + TabelaDok.TableName + "_zmiany" + " where " + SelectCon + " sz2_" + TabelaDok.TableName + "_PK" + ">0 " + Where;

            // For each child, the Where is rebuilt with that child's column prefix, and its parent
            // IDs are appended with UNION.
            foreach (CTable ct in Childs)
            {
                Where = "";
                if (F != null)
                {
                    Where += " AND " + "sz2_" + ct.TableName + "_UpdateDate" + " >= '" + F.OD.ToString("yyyyMMdd") + "' AND " + "sz2_" + ct.TableName + "_UpdateDate" + " <'" + F.DO.AddDays(1).ToString("yyyyMMdd") + "'";
                    if (F.Pracownik != "")
                        Where += " AND " + "sz2_" + ct.TableName + "_UserName" + " LIKE @Pracownik ";
                    if (F.TransType != "")
                        Where += " AND " + "sz2_" + ct.TableName + "_Typ" + " IN (" + F.TransType + ")";
                }
                // Bank account changes are limited to DokTyp 1 in both modes.
                if(ct.TableName == "rb__RachBankowy")
                    Where += "AND " + "sz2_" + ct.TableName + "_DokTyp" + " = 1";
                // UNION removes duplicates across the parts, so a document changed in several
                // tables gives one key and one section.
                if (F == null)
                    Slct += " union " + "SELECT distinct " + "sz2_" + ct.TableName + "_ParentID" + " FROM " + "zzd_" + "sz2_" + ct.TableName + "_zmiany" + " where (sz2_" + ct.TableName + "_Sent" + " IS NULL OR " + "sz2_" + ct.TableName + "_Sent" + "=0) " + Where;
                else
                    Slct += " union " + "SELECT distinct " + "sz2_" + ct.TableName + "_ParentID"  + " FROM " + "zzd_" + "sz2_" + ct.TableName + "_zmiany" + " where sz2_" + ct.TableName + "_ParentID" + " > 0 " + Where;

            }
            SqlConnection sqlConnection = new SqlConnection(Cstr);
            DataTable dt = new DataTable();

            sqlConnection.Open();
            SqlDataAdapter Sda = new SqlDataAdapter(Slct, sqlConnection);
            // One @Pracownik parameter serves every part of the UNION that refers to it.
            if (F != null)
                Sda.SelectCommand.Parameters.AddWithValue("@Pracownik", F.Pracownik ?? "");
            try
            {
                Sda.Fill(dt);
            }
            finally
            {
                sqlConnection.Close();
            }


            if (dt.Rows.Count == 0)
                return "";

            List<Czzd_sz2_Tabela_zmiany> changes = new List<Czzd_sz2_Tabela_zmiany>();
            List<Czzd_sz2_Tabela_zmiany> childChanges = new List<Czzd_sz2_Tabela_zmiany>();

            int rec;
            string oldv;
            string newv;
            string updatedby;
            string PCName;
            DateTime uDate;
            string TransName;

            string TableTitle = "";
            string Naglowek = "Usunięty element";
            string Text = "";
            for (int i = 0; i < dt.Rows.Count; i++) // szukaj wszystkich unikalnych wystąpień w tabeli zmian
            {
                Text = "";
                try
                {
                    rec = Int32.Parse(dt.Rows[i][0].ToString());
                }
                catch
                {
                    continue;
                }
                // There is no early skip on empty document changes, since the key may have come
                // from a child table.
                changes = TabelaDok.GetChangesByMainID(Cstr, rec, s);
                string FindT = "SELECT " + TabelaDok.UIKeyColumn + " FROM " + TabelaDok.TableName + " WHERE " + TabelaDok.GetKey(Cstr) + "=" + rec;

                SqlConnection sqlConnection1 = new SqlConnection(Cstr);
                DataTable dt1 = new DataTable();

                sqlConnection.Open();

                SqlDataAdapter Sda1 = new SqlDataAdapter(FindT, sqlConnection1);
                try
                {
                    Sda1.Fill(dt1);
                }
                catch
                {
                }
                sqlConnection.Close();

                if (dt1.Rows.Count > 0)
                {
                    Naglowek = dt1.Rows[0][0].ToString();
                }
                else
                {
                    FindT = "SELECT MAX(" + "sz2_" + TabelaDok.TableName + "_NazwaObiektu" + ")" + " FROM " + "zzd_" + "sz2_" + TabelaDok.TableName + "_zmiany" + " WHERE " + "sz2_" + TabelaDok.TableName + "_PK" + "=" + rec;
                    sqlConnection.Open();
                    Sda1 = new SqlDataAdapter(FindT, sqlConnection1);
                    dt1 = new DataTable();
                    try
                    {
                        Sda1.Fill(dt1);
                    }
                    catch
                    {
                    }
                    Naglowek = dt1.Rows[0].ItemArray[0].ToString();
                    sqlConnection.Close();

                }
                // The header and opening paragraph go straight into Report for every key, even if
                // no row follows. Only the whole-page check in GetReport removes such output.
                Report += "<p " + Styl.StyleP + ">" + System.Net.WebUtility.HtmlEncode(Naglowek) + "</p>";
                Report += "<p>";

                if (changes.Count > 0)
                {
                    Text += "<table " + Styl.StyleTable + ">";
                    Text += "<tr " + Styl.StyleTH + "><th>Opis</th><th>Rodzaj</th><th>Stara wartość</th><th>Nowa wartość</th><th>Użytkownik</th><th>Stacja robocza</th><th>Data</th><th>Godzina</th></tr>";

                    foreach (Czzd_sz2_Tabela_zmiany Change in changes)
                    {
                        CDBField f = TabelaDok.GetColumn(Change.sz2_Tabela_NazwaKolumny);
                        TableTitle = f.FOpis;
                        oldv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_OldVal);
                        newv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_NewVal);
                        updatedby = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_UserName);
                        PCName = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_PCName);
                        uDate = Change.sz2_Tabela_UpdateDate;
                        string Skladnia = Styl.StyleRowDefault;
                        if (Change.sz2_Tabela_Typ == 'U')
                        {
                            TransName = "Aktualizacja";
                            if (F != null && !F.TransType.Contains("U"))
                                continue;
                            if (!f.update)
                                continue;
                            Skladnia = Styl.StyleRowUpdate;
                        }
                        else
                            if (Change.sz2_Tabela_Typ == 'I')
                        {
                            TransName = "Dodanie";
                            if (F != null && !F.TransType.Contains("I"))
                                continue;
                            if (!f.insert)
                                continue;
                            Skladnia = Styl.StyleRowInsert;
                        }
                        else
                        {
                            TransName = "Usunięcie";
                            if (F != null && !F.TransType.Contains("D"))
                                continue;
                            if (!f.delete)
                                continue;
                            Skladnia = Styl.StyleRowDelete;

                        }

                        Text = Text + "<tr " + Skladnia + "><td>" + TableTitle + "</td><td>" + TransName + "</td><td>" + oldv + "</td><td>" + newv + "</td><td>" + updatedby + "</td><td>" + PCName + "</td><td>" + uDate.ToShortDateString() + "</td><td>" + uDate.ToShortTimeString() + "</td></tr>";
                        if (!s) // nie zapisuj w raporcie wysłanych!
                            Change.Sent();
                    }
                    Text += "</table>";
                    Text += "</p>";
                    if (Text.Contains("</td>"))
                        Report = Report + Text;

                }

                // Each child table is queried separately by parent ID and gets its own table under
                // the document header.
                foreach (CTable ct in Childs)
                {
                    childChanges = ct.GetChangesByParentID(Cstr, rec, s);

                    if (childChanges.Count == 0)
                        continue;
                    Text = "<table " + Styl.StyleTable + ">";
                    Text = Text + "<tr " + Styl.StyleTH + "><th>Pozycja</th><th>Opis</th><th>Rodzaj</th><th>Stara wartość</th><th>Nowa wartość</th><th>Użytkownik</th><th>Stacja robocza</th><th>Data</th><th>Godzina</th></tr>";

                    foreach (Czzd_sz2_Tabela_zmiany Change in childChanges)
                    {
                        CDBField f = ct.GetColumn(Change.sz2_Tabela_NazwaKolumny);
                        if (f == null)
                            continue;
                        TableTitle = f.FOpis;
                        oldv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_OldVal);
                        newv = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_NewVal);
                        updatedby = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_UserName);
                        PCName = System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_PCName);
                        uDate = Change.sz2_Tabela_UpdateDate;
                        string Skladnia = Styl.StyleRowDefault;
                        if (Change.sz2_Tabela_Typ == 'U')
                        {
                            TransName = "Aktualizacja";
                            if (F != null && !F.TransType.Contains("U"))
                                continue;
                            if (!f.update)
                                continue;
                            Skladnia = Styl.StyleRowUpdate;
                        }
                        else
                            if (Change.sz2_Tabela_Typ == 'I')
                        {
                            TransName = "Dodanie";
                            if (F != null && !F.TransType.Contains("I"))
                                continue;
                            if (!f.insert)
                                continue;
                            Skladnia = Styl.StyleRowInsert;
                        }
                        else
                        {
                            TransName = "Usunięcie";
                            if (F != null && !F.TransType.Contains("D"))
                                continue;
                            if (!f.delete)
                                continue;
                            Skladnia = Styl.StyleRowDelete;

                        }
                        // Empty object names get a default per table: "Adres" for adr__Ewid and
                        // "Rachunek bankowy" for rb__RachBankowy. Other tables keep the empty
                        // name.
                        if (Change.sz2_Tabela_NazwaObiektu == "")
                        {
                            if (ct.TableName == "adr__Ewid")
                                Change.sz2_Tabela_NazwaObiektu = "Adres";
                            else
                                if(ct.TableName == "rb__RachBankowy")
                                    Change.sz2_Tabela_NazwaObiektu = "Rachunek bankowy";
                        }
                        Text = Text + "<tr " + Skladnia + "><td>" + System.Net.WebUtility.HtmlEncode(Change.sz2_Tabela_NazwaObiektu) + "</td><td>" + TableTitle + "</td><td>" + TransName + "</td><td>" + oldv + "</td><td>" + newv + "</td><td>" + updatedby + "</td><td>" + PCName + "</td><td>" + uDate.ToShortDateString() + "</td><td>" + uDate.ToShortTimeString() + "</td></tr>";
                        if (!s) // nie zapisuj w raporcie wysłanych!
                            Change.Sent();
                    }
                    Text += "</table>";
                    Text += "</p>";
                    if (Text.Contains("</td>"))
                        Report = Report + Text;
                }

            }
            return Report + "</body></html>";
        }

        /// <summary>
        /// Writes the report encrypted by CryptorEngine. With no file given, it writes under
        /// StartupPath\year\month; the month is written without padding, so March gives folder "3".
        /// CreateDirectory does nothing when the folder exists. The file name uses hyphens instead
        /// of colons because colons are not allowed in Windows file names, e.g. "Raport 5-3-2024
        /// 14-07-09.szp".
        /// </summary>
        public static void SaveReport(string HTML, string File = "")
        {
            string Path = "";
            if (File == "")
            {
                Path += Application.StartupPath + "\\" + DateTime.Today.Year + "\\" + DateTime.Today.Month;

                Directory.CreateDirectory(Path);
                Path += "\\" + "Raport " + DateTime.Now.ToString("d-M-yyyy HH-mm-ss") + ".szp";
            }
            else {
                Path = File;
            }
            System.IO.File.WriteAllText(Path, CryptorEngine.Encrypt(HTML, true));
        }
        /// <summary>
        /// An empty name returns "" without touching the disk. Otherwise the file is read and
        /// decrypted with the same flag SaveReport uses.
        /// </summary>
        public static string LoadReport(string File = "")
        {
            if (File == "")
                return "";
            string Report = System.IO.File.ReadAllText(File);
            Report = CryptorEngine.Decrypt(Report, true);
            return Report;
        }


    }

    /// <summary>
    /// Attribute snippets used by HTMLReport. StyleP is a style attribute for headers, and the row
    /// values are bgcolor attributes. Default and insert rows are both white, so only updates
    /// (light green) and deletions (light pink) stand out. StyleTH is empty, which renders as
    /// "&lt;tr &gt;".
    /// </summary>
    public class CSSStyle
    {
        public string StyleP;
        public string StyleTable;
        public string StyleTH;
        public string StyleRowDefault;
        public string StyleRowInsert;
        public string StyleRowUpdate;
        public string StyleRowDelete;
        public CSSStyle()
        {
                StyleP = "style=\"font-family:arial;font-size:20px;font-weight: bold;\"";
                StyleTable = "border=\"1\" cellpadding=\"0\" cellspacing=\"0\"";
                StyleRowDefault = "bgcolor=\"white\"";
                StyleRowInsert = "bgcolor=\"white\"";
                StyleRowUpdate = "bgcolor=\"lightgreen\"";
                StyleRowDelete = "bgcolor=\"lightpink\"";
                StyleTH = "";
        }
    }

    /// <summary>
    /// Application settings stored as public fields so XmlSerializer can write and read them. The
    /// short-code string fields are saved and loaded like every other field.
    /// </summary>
    public class Configuration
    {
        // ustawieni okna licencji
        public StringCollection Licence;

        // ustawienia okna konfiguracji w zakładce SQL
        public StringCollection ConxStrs;
        public string WZ;
        public string PZ;
        public string MM;
        public string FS;
        public string PA;
        public string FZ;
        public string PW;
        public string RW;
        public string ZK;
        public string ZD;
        public string KP;
        public string KW;
        public string RZ;
        public string FM;
        public string KH;
        public string TW;
        public string POZ;
        public string ADR;
        public string RACH;

        // ustawienia okna konfiguracji w zakładce Wysyłka
        // agent wysyłki
        public int GodzinaWysylkiMaila;
        /// <summary>
        /// Together with GodzinaWysylkiMaila, this gives the hour and minute for the sending agent.
        /// </summary>
        public int MinutaWysylkiMaila;

        public int TIME; // minuty - co jaki okres czasu agent ma wysyłać maile
        // lista adresów, gdzie ma wysyłać maile
        public List<string> emails;
        // właściwości / paramertry serwera smtp
        public string SMTPUser;
        public string SMTPServ;
        public string SMTPPasswd;
        public int    SMTPPort;
        public string TematMaila;
        public bool   SMTPUwiezytelnienie;
        public bool   SMTPSSL;
        public bool DeleteSent;
        public int DeleteSentDays; 

        // data ostatniej wysyłki maila
        public DateTime DatyOstatniejWysylki;

        // Styl wysyłki
        public CSSStyle Styl;

        /// <summary>
        /// XmlSerializer calls this constructor before filling fields, so a file without Styl still
        /// yields the default style. The fallback in Deserialize gets the same default.
        /// </summary>
        public Configuration()
        {
            Styl = new CSSStyle();
        }

        /// <summary>
        /// Creates or overwrites the file and writes the whole object as XML. Flush comes before
        /// Close so all buffered text reaches the file.
        /// </summary>
        public static void Serialize(string file , Configuration c)
        {
            //utwórz strumień
                XmlSerializer s = new XmlSerializer(c.GetType());
                StreamWriter w = File.CreateText(file);
                s.Serialize(w, c);
                w.Flush();
                w.Close();
        }
        /// <summary>
        /// Reads settings with DTD processing prohibited and no resolver. Any failure, such as a
        /// missing or malformed file, returns a new default Configuration, so callers cannot tell a
        /// failed read from an empty one.
        /// </summary>
        public static Configuration Deserialize(string file)
        {
            try
            {
                XmlSerializer s = new XmlSerializer(typeof(Configuration));
                using (StreamReader r = File.OpenText(file))
                {
                    XmlReader x = XmlReader.Create(r, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });

                    Configuration c = (Configuration)s.Deserialize(x);
                    return (c);
                }
            }
            catch
            {
                return (new Configuration()) ;
            }

        }
    }

}
