/*
 * Describes a database table for change tracking: its name, its key columns and a list of CDBField
 * column definitions, with XML round-tripping through XmlSerializer. GetKey asks SQL Server's
 * INFORMATION_SCHEMA for the primary key and copies it into every column's FKey. The GetChanges
 * methods read row ids from a per-table log named zzd_sz2_<TableName>_zmiany and wrap each id in a
 * Czzd_sz2_Tabela_zmiany. DeleteOldData trims that same log by date. FiltrView is a plain holder
 * of filter values, and CDokTable adds a DokTyp number to CTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Szpieg_2
{
    public class CTable
    {
        public string TableName;
        public List<CDBField> Columns;
        public string KeyColumn;
        public string UIKeyColumn;

        /// <summary>
        /// Uses the runtime type, so a CDokTable passed here is written with CDokTable's shape and
        /// root element.
        /// </summary>
        public static string Serialize(CTable c)
        {
            System.IO.StringWriter stringWriter = new System.IO.StringWriter();
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(c.GetType());
            serializer.Serialize(stringWriter, c);
            return stringWriter.ToString();
        }
        /// <summary>
        /// Reads XML as a CTable; XmlSerializer builds the object through the public parameterless
        /// constructor and then fills the public fields.
        /// </summary>
        public static CTable Deserialize(string XML)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(CTable));
            CTable ret;
            using (System.IO.TextReader reader = new System.IO.StringReader(XML))
            {
                ret = (CTable)serializer.Deserialize(reader);
            }
            return ret;
        }


        /// <summary>
        /// UIKeyColumn is left null here, unlike the other string fields.
        /// </summary>
        public CTable()
        {
            TableName = "";
            Columns = new List<CDBField>();
            KeyColumn = "";
        }
        /// <summary>
        /// Copies a table, building each column with new CDBField(c, TableName), so the new table
        /// does not share its source's column objects.
        /// </summary>
        public CTable(CTable TabelaZrodlowa)
        {
            TableName = TabelaZrodlowa.TableName;
            Columns = new List<CDBField>();
            UIKeyColumn = TabelaZrodlowa.UIKeyColumn;
            KeyColumn = TabelaZrodlowa.KeyColumn;
            foreach (CDBField c in TabelaZrodlowa.Columns)
            {
                this.Columns.Add(new CDBField(c, TableName));
            }
        }
        /// <summary>
        /// GetKey runs while Columns is still empty, so its FKey loop changes nothing here. Each
        /// caller-supplied field then gets FKey set on the original object before it is copied in.
        /// </summary>
        public CTable(string N,string UIKey, string CStr,List<CDBField>Cols)
        {
            UIKeyColumn = UIKey;
            TableName = N;
            Columns = new List<CDBField>();
            KeyColumn = GetKey(CStr);
            foreach (CDBField C in Cols)
            {
                C.FKey = KeyColumn;
                Columns.Add(new CDBField(C, N));
            }
        }

        /// <summary>
        /// Takes the first column name the primary-key query returns and stores it in KeyColumn and
        /// in every column's FKey. Any exception leaves the key as an empty string, and that empty
        /// value is still written everywhere. This includes a failed Open, a failed query, or a
        /// table with no primary key, where Rows[0] throws.
        /// </summary>
        public string GetKey(string conxStr)
        {
            string ret = "";
            try
            {
                // The query has no ORDER BY. For a key spanning several columns, which name comes
                // first in the rows is left to the server.
                string comd = "select 	c.COLUMN_NAME " +
	                            "from 	INFORMATION_SCHEMA.TABLE_CONSTRAINTS pk ," +
		                            "INFORMATION_SCHEMA.KEY_COLUMN_USAGE c" +
	                            " where 	pk.TABLE_NAME = @TableName"+
	                            " and	CONSTRAINT_TYPE = 'PRIMARY KEY' "+
	                            " and	c.TABLE_NAME = pk.TABLE_NAME "+
	                            " and	c.CONSTRAINT_NAME = pk.CONSTRAINT_NAME";
                System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(conxStr);
                System.Data.DataTable tab = new System.Data.DataTable();
                con.Open();

                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(comd, con);
                da.SelectCommand.Parameters.AddWithValue("@TableName", TableName);
                try
                {
                    da.Fill(tab);
                }
                finally
                {
                    // Closes the connection even when Fill throws; the exception then reaches the
                    // outer catch.
                    con.Close();
                }
                ret = tab.Rows[0][0].ToString();
            }
            catch
            {
            }
            foreach (CDBField cdb in Columns)
            {
                cdb.FKey = ret;
            }
            return KeyColumn = ret;
        }
        
        /// <summary>
        /// Returns the first column whose FNazwa matches exactly, or null when none does.
        /// </summary>
        public CDBField GetColumn(string Name)
        {
            CDBField r = Columns.Find(C => C.FNazwa==Name);
            return r;
        }
        /// <summary>
        /// Removes every column with that name, so duplicates all go.
        /// </summary>
        public void RemoveColumn(string Name)
        {
           Columns.RemoveAll(C => C.FNazwa == Name);
        }
        /// <summary>
        /// Writes one grid row per column into cells 0 to 4, so the grid needs at least five
        /// columns. Columns whose FOpis is blank are skipped and then dropped from Columns itself,
        /// so this call changes the table. FOpis must not be null.
        /// </summary>
        public void FillDGV(DataGridView DGV)
        {
            DGV.Rows.Clear();
            DataGridViewRow r;
            List<CDBField> a = new List<CDBField>();
            foreach (CDBField c in Columns)
            {
                if (c.FOpis.Trim() == "")
                {
                    a.Add(c);
                    continue;
                }
                r= new DataGridViewRow();
                r.CreateCells(DGV);
                r.Cells[0].Value = c.FNazwa;
                r.Cells[1].Value = c.FOpis;
                r.Cells[2].Value = c.insert;
                r.Cells[3].Value = c.delete;
                r.Cells[4].Value = c.update;
                DGV.Rows.Add(r);
            }
            // Removal happens after the first loop because changing Columns while enumerating it
            // would throw.
            foreach (CDBField c in a)
            {
                Columns.Remove(c);
            }
        }

        /// <summary>
        /// With sent false, only log rows whose Sent flag is NULL or 0 are returned. With sent
        /// true, every row is. For TableName "dok_Pozycja" the query reads sz2_dok_Pozycja_Id from
        /// zzd_sz2_dok_Pozycja_zmiany.
        /// </summary>
        public List<Czzd_sz2_Tabela_zmiany> GetChanges(string conStr, bool sent = false)
        {
            string query = "SELECT sz2_" + TableName + "_Id FROM zzd_sz2_" + TableName + "_zmiany ";
            if (!sent)
                query += "where sz2_"+TableName+"_Sent IS NULL OR sz2_"+TableName+"_Sent=0";
            System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(conStr);
            System.Data.DataTable tab = new System.Data.DataTable();
            // Open sits outside the try, so a connection failure propagates instead of giving an
            // empty list.
            con.Open();

            System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(query, con);
            try
            {
                da.Fill(tab);

            }
            catch
            {
                // A failed query returns an empty list, so the caller cannot tell an error from
                // "no changes".
                con.Close();
                return new List<Czzd_sz2_Tabela_zmiany>();

            }

            con.Close();

            List<Czzd_sz2_Tabela_zmiany> chg = new List<Czzd_sz2_Tabela_zmiany>();

            for (int x = 0; x < tab.Rows.Count; x++)
            {
                // The id column must hold an int; any other type makes the cast throw.
                chg.Add(new Czzd_sz2_Tabela_zmiany((Int32)tab.Rows[x][0],this.TableName,conStr));
            }
            return chg;
            
        }
        /// <summary>
        /// Limits the log rows to those whose _PK column equals MainID, then applies the same Sent
        /// filter as GetChanges.
        /// </summary>
        public List<Czzd_sz2_Tabela_zmiany> GetChangesByMainID(string conStr, int MainID,bool sent = false)
        {
            string query = "SELECT z1.sz2_" + TableName + "_Id FROM zzd_sz2_" + TableName + "_zmiany z1 ";
            query+= " where z1.sz2_"+ TableName+"_PK="+ MainID;
            if (!sent)
                query += " AND  (z1.sz2_" + TableName + "_Sent IS NULL OR sz2_" + TableName + "_Sent=0)";
            System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(conStr);
            System.Data.DataTable tab = new System.Data.DataTable();
            con.Open();

            System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(query, con);
            try
            {
                da.Fill(tab);

            }
            catch
            {
                con.Close();
                return new List<Czzd_sz2_Tabela_zmiany>();

            }

            con.Close();

            List<Czzd_sz2_Tabela_zmiany> chg = new List<Czzd_sz2_Tabela_zmiany>();

            for (int x = 0; x < tab.Rows.Count; x++)
            {
                chg.Add(new Czzd_sz2_Tabela_zmiany((Int32)tab.Rows[x][0], this.TableName,conStr));
            }
            return chg;

        }
        /// <summary>
        /// Only dok_Pozycja, adr__Ewid and rb__RachBankowy are accepted. Any other table gets null,
        /// not an empty list, so callers must check for null. Rows are matched on the _ParentID
        /// column.
        /// </summary>
        public List<Czzd_sz2_Tabela_zmiany> GetChangesByParentID(string conStr, int ParentID, bool sent = false)
        {
            if (TableName != "dok_Pozycja" && TableName != "adr__Ewid"&& TableName != "rb__RachBankowy") 
                return null;
            string query = "SELECT sz2_" + TableName + "_Id FROM zzd_sz2_" + TableName + "_zmiany where sz2_"+TableName+"_ParentID="+ ParentID;
            if (!sent)
                query += " AND (sz2_" + TableName + "_Sent IS NULL OR sz2_" + TableName + "_Sent=0)";
            // For rb__RachBankowy, only rows with DokTyp 1 are kept.
            if (TableName == "rb__RachBankowy")
                query += " AND sz2_" + TableName + "_DokTyp=1";

            System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(conStr);
            System.Data.DataTable tab = new System.Data.DataTable();
            con.Open();

            System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(query, con);
            try
            {
                da.Fill(tab);

            }
            catch
            {
                con.Close();
                return new List<Czzd_sz2_Tabela_zmiany>();

            }

            con.Close();

            List<Czzd_sz2_Tabela_zmiany> chg = new List<Czzd_sz2_Tabela_zmiany>();

            for (int x = 0; x < tab.Rows.Count; x++)
            {
                chg.Add(new Czzd_sz2_Tabela_zmiany((Int32)tab.Rows[x][0], this.TableName,conStr));
            }
            return chg;

        }

        /// <summary>
        /// Days of zero or less does nothing. For Days = 30, rows whose UpdateDate is earlier than
        /// 30 days before the current local time are deleted.
        /// </summary>
        public void DeleteOldData(int Days, string Cstr)
        {
            if (Days > 0)
            {
                DateTime d= DateTime.Now;
                d = d.AddDays(-1 * Days);

                System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(Cstr);
                con.Open();

                System.Data.SqlClient.SqlCommand com = new System.Data.SqlClient.SqlCommand("delete from zzd_sz2_" + TableName + "_zmiany where sz2_" + TableName + "_UpdateDate<@d",con);
                com.Parameters.AddWithValue("@d", d);
                try
                {
                    com.ExecuteNonQuery();
                }
                finally
                {
                    con.Close();
                }

            }

        }

    }

    /// <summary>
    /// Holds filter values only; no logic. The parameterless constructor sets conStr to null and
    /// leaves OD and DO at DateTime.MinValue.
    /// </summary>
    public class FiltrView
    {
        public string conStr;
        public DateTime OD;
        public DateTime DO;
        public string Pracownik= "";
        public int Kontrahent= 0;
        public string TransType="";

        public FiltrView()
        {
            conStr = null;
        }
        public FiltrView(string conStr,DateTime OD, DateTime DO, string Pracownik="", int Kontrahent =0,string TransType="")
        {
            this.conStr = conStr;
            this.OD = OD;
            this.DO = DO;
            this.Pracownik = Pracownik;
            this.Kontrahent = Kontrahent;
            this.TransType = TransType;
        }

    }

    /// <summary>
    /// Adds a DokTyp number to a CTable; its own static Serialize and Deserialize read and write
    /// CDokTable.
    /// </summary>
    public class CDokTable:CTable
    {
        public int DokTyp;

        /// <summary>
        /// Base() already sets these same fields; DokTyp -1 marks an instance built without a type.
        /// </summary>
        public CDokTable():base()
        {
            DokTyp = -1;
            TableName = "";
            Columns = new List<CDBField>();
            KeyColumn = "";
        }
        /// <summary>
        /// Runs the base parameterless constructor first, then replaces its values with copies from
        /// the source table, as CTable's copy constructor does.
        /// </summary>
        public CDokTable(CTable TabelaZrodlowa,int Typ)
        {
            DokTyp = Typ;
            TableName = TabelaZrodlowa.TableName;
            Columns = new List<CDBField>();
            UIKeyColumn = TabelaZrodlowa.UIKeyColumn;
            KeyColumn = TabelaZrodlowa.KeyColumn;
            foreach (CDBField c in TabelaZrodlowa.Columns)
            {
                this.Columns.Add(new CDBField(c, TableName));
            }
        }
        /// <summary>
        /// Same steps as CTable's connection-string constructor, including setting FKey on the
        /// caller's field objects, plus storing Typ.
        /// </summary>
        public CDokTable(string N, string UIKey, string ConSTR, List<CDBField> Cols, int Typ)
        {
            DokTyp = Typ;
            UIKeyColumn = UIKey;
            TableName = N;
            Columns = new List<CDBField>();
            KeyColumn = GetKey(ConSTR);
            foreach (CDBField C in Cols)
            {
                C.FKey = KeyColumn;
                Columns.Add(new CDBField(C, N));
            }
        }
        /// <summary>
        /// Hides CTable.Serialize for a CDokTable argument; pair it with CDokTable.Deserialize so
        /// the XML is read back as the same type.
        /// </summary>
        public  static string Serialize(CDokTable c)
        {
            System.IO.StringWriter stringWriter = new System.IO.StringWriter();
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(c.GetType());
            serializer.Serialize(stringWriter, c);
            return stringWriter.ToString();
        }
        public static CDokTable Deserialize(string XML)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(CDokTable));
            CDokTable ret;
            using (System.IO.TextReader reader = new System.IO.StringReader(XML))
            {
                ret = (CDokTable)serializer.Deserialize(reader);
            }
            return ret;
        }


    }


}
