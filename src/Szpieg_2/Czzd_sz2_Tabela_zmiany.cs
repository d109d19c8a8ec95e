/*
 * Represents one row of a per-table change log, zzd_sz2_<table>_zmiany, and manages that log
 * table. The constructor loads a row by its identity id. Delete, Sent and Drop act on the database
 * through the stored connection string. CreateTable builds the table whose columns the triggers
 * from CDBField.GetSchema insert into. Every column name carries the prefix sz2_<table>_, and the
 * Parent, ParentID and DokTyp columns exist only for the table names that the trigger code also
 * treats specially.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;



namespace Szpieg_2
{  
    #region SZ2_TABLE_CHANGES_TABLE

    #region CLASS

    /// <summary>
    /// Klasa przechowuje dane o zmianie pewnego pola
    /// </summary>
    public class Czzd_sz2_Tabela_zmiany
    {
        #region STRUCTURE

        /// <summary>
        /// -1 marks an object that is not tied to a stored row; Delete and Sent then do nothing.
        /// </summary>
        public int sz2_Tabela_Id = -1;
        public char sz2_Tabela_Typ;
        public int sz2_Tabela_PK;
        public string sz2_Tabela_NazwaObiektu;
        /// <summary>
        /// Filled only for dok__Dokument, nz__Finanse and rb__RachBankowy; otherwise it stays 0.
        /// </summary>
        public int sz2_Tabela_DokTyp;
        public string sz2_Tabela_NazwaKolumny;
        public string sz2_Tabela_OldVal;
        public string sz2_Tabela_NewVal;
        public DateTime sz2_Tabela_UpdateDate;
        public string sz2_Tabela_UserName;
        public string sz2_Tabela_PCName;
        /// <summary>
        /// Filled only for adr__Ewid, rb__RachBankowy and dok_Pozycja; otherwise it stays null.
        /// </summary>
        public string sz2_Tabela_Parent;
        /// <summary>
        /// Shared by every row that one trigger firing logged.
        /// </summary>
        public int sz2_Tabela_TransId;
        public string NazwaTabeli;
        #endregion

        private string conxStr;

        #region CONSTRCTORS
        /// <summary>
        /// Konstruktor podający dostęp do istniejących danych
        /// </summary>
        /// <param name="ID">ID rekordu</param>
        /// <param name="NazwaT">Nazwa tabeli</param>
        public Czzd_sz2_Tabela_zmiany(int ID, string NazwaT, string conStr)
        {
            conxStr = conStr;
            NazwaTabeli = NazwaT;
            sz2_Tabela_Id = ID;
            // An id below 1 gives an object with no loaded row that still knows its table and
            // connection, so CreateTable and Drop can be used on it.
            if (ID < 1) return;
            SqlConnection conx = new SqlConnection(conStr);
            DataTable dt = new DataTable();
            conx.Open();
            SqlDataAdapter da = new SqlDataAdapter("select  * from zzd_sz2_" + NazwaTabeli + "_zmiany where sz2_" + NazwaTabeli + "_Id=" + ID, conx);
            try
            {
                da.Fill(dt);
            }
            finally
            {
                conx.Close();
            }
            // With no matching row the fields keep their defaults, while sz2_Tabela_Id still holds
            // the requested id.
            if (dt.Rows.Count > 0)
            {
                // The first character of the Typ text is taken, so the stored value must be
                // non-empty.
                sz2_Tabela_Typ = dt.Rows[0]["sz2_" + NazwaTabeli + "_Typ"].ToString()[0];
                sz2_Tabela_NazwaObiektu = dt.Rows[0]["sz2_" + NazwaTabeli + "_NazwaObiektu"].ToString();
                // PK is stored as varchar, so int.Parse requires it to hold an integer.
                sz2_Tabela_PK = int.Parse(dt.Rows[0]["sz2_" + NazwaTabeli + "_PK"].ToString());
                sz2_Tabela_NazwaKolumny = dt.Rows[0]["sz2_" + NazwaTabeli + "_NazwaKolumny"].ToString();
                sz2_Tabela_OldVal = dt.Rows[0]["sz2_" + NazwaTabeli + "_OldVal"].ToString();
                sz2_Tabela_NewVal = dt.Rows[0]["sz2_" + NazwaTabeli + "_NewVal"].ToString();
                // UpdateDate is round-tripped through text and parsed under the current culture.
                sz2_Tabela_UpdateDate = DateTime.Parse(dt.Rows[0]["sz2_" + NazwaTabeli + "_UpdateDate"].ToString());
                sz2_Tabela_UserName = dt.Rows[0]["sz2_" + NazwaTabeli + "_UserName"].ToString();
                sz2_Tabela_PCName = dt.Rows[0]["sz2_" + NazwaTabeli + "_PCName"].ToString();
                sz2_Tabela_TransId = int.Parse(dt.Rows[0]["sz2_" + NazwaTabeli + "_TransId"].ToString());
                if (NazwaT == "adr__Ewid" || NazwaT == "rb__RachBankowy" || NazwaT == "dok_Pozycja") sz2_Tabela_Parent = dt.Rows[0]["sz2_" + NazwaTabeli + "_Parent"].ToString();
                // DokTyp is read only for the tables whose log has that column; reading it for any
                // other table would fail because the column does not exist.
                if (NazwaT == "dok__Dokument" || NazwaT == "nz__Finanse" || NazwaT == "rb__RachBankowy") sz2_Tabela_DokTyp = int.Parse(dt.Rows[0]["sz2_" + NazwaTabeli + "_DokTyp"].ToString());
               
               
            }
        }
        #endregion


        /// <summary>
        /// Metoda usuwająca dane z bazy danych
        /// </summary>
        /// <param name="ID">Id do usunięcia</param>
        public void Delete(int ID)
        {
            // The -1 check only requires the object to have been built with an id; the row deleted
            // is the one given by the ID argument, not the loaded one.
            if (sz2_Tabela_Id == -1) return;
            SqlConnection conx = new SqlConnection(conxStr);
            conx.Open();
            SqlCommand cmd = new SqlCommand("delete from zzd_sz2_" + NazwaTabeli + "_zmiany where sz2_" + NazwaTabeli + "_Id="+ID, conx);
            try
            {
                cmd.ExecuteNonQuery();
            }
            finally
            {
                conx.Close();
            }
        }


        /// <summary>
        /// Usunięcie tabeli
        /// </summary>
        public void Drop()
        {
            // Removes the log table together with every row it holds.
            string SzablonSQL = @"if EXISTS (SELECT name FROM sysobjects WHERE name = 'zzd_sz2_" + NazwaTabeli + "_zmiany') drop table [zzd_sz2_" + NazwaTabeli + "_zmiany]";
            SqlConnection conx = new SqlConnection(conxStr);
            SqlCommand cmd = new SqlCommand(SzablonSQL, conx);
            conx.Open();
            try
            {
                cmd.ExecuteNonQuery();
            }
            finally
            {
                conx.Close();
            }
        }

        /// <summary>
        /// Metoda oznaczająca rekord jako wysłany
        /// </summary>
        public void Sent()
        {
            if (sz2_Tabela_Id == -1) return;
            SqlConnection conx = new SqlConnection(conxStr);
            conx.Open();
            // Marks the row loaded by this object, identified by sz2_Tabela_Id.
            SqlCommand cmd = new SqlCommand("update zzd_sz2_" + NazwaTabeli + "_zmiany SET sz2_" + NazwaTabeli + "_Sent=1  where sz2_" + NazwaTabeli + "_Id=" + this.sz2_Tabela_Id, conx);
            try
            {
                cmd.ExecuteNonQuery();
            }
            finally
            {
                conx.Close();
            }
        }

        
        /// <summary>
        /// Metoda tworząca tabelę
        /// </summary>
        /// <param name="recreate">Czy odtwarzac</param>
        public void CreateTable(bool recreate=false)
        {
            // A blank name shows a message box and creates nothing.
            if (NazwaTabeli.Trim() == "")
            {
                MessageBox.Show("Nie podano nazwy tabeli");
                return;
            }
            
            // usuwanie istniejącej definicji
            if (recreate) this.Drop();

            // kolumna parent
            string strParent = "";
            string strParentID = "";
            // Parent columns exist only for the tables whose trigger logs a parent symbol and id.
            if (NazwaTabeli == "adr__Ewid" || NazwaTabeli == "rb__RachBankowy" || NazwaTabeli == "dok_Pozycja")
            {
                strParent = "[sz2_" + NazwaTabeli + "_Parent] [varchar](128) NULL,";
                strParentID = "[sz2_" + NazwaTabeli + "_ParentID] [INT] NULL,";
            }

            // szablon SQL
            string SzablonSQL = @"CREATE TABLE [dbo].[zzd_sz2_" + NazwaTabeli + "_zmiany](\r\n" +
	                        "[sz2_" + NazwaTabeli + "_Typ] [char](1) NULL,\r\n" +
	                        "[sz2_" + NazwaTabeli + "_PK] [varchar](1000) NULL,\r\n" +
                            "[sz2_" + NazwaTabeli + "_NazwaObiektu] [varchar](1000) NULL,";
            
            // DokTyp is added for the same tables whose triggers fill @DokTyp.
            if (NazwaTabeli == "dok__Dokument" || NazwaTabeli == "nz__Finanse" || NazwaTabeli == "rb__RachBankowy") SzablonSQL += " [sz2_" + NazwaTabeli + "_DokTyp] [int] NULL,";
                        
            // Id is an identity primary key starting at 1, which is why the constructor treats ids
            // below 1 as no row. The trigger's insert does not list Sent, so it stays NULL until
            // Sent sets it to 1.
            SzablonSQL += " [sz2_" + NazwaTabeli + "_NazwaKolumny] [varchar](128) NULL,\r\n" +
	                        "[sz2_" + NazwaTabeli + "_OldVal] [varchar](1000) NULL,\r\n" +
	                        "[sz2_" + NazwaTabeli + "_NewVal] [varchar](1000) NULL,\r\n" +
	                        "[sz2_" + NazwaTabeli + "_UpdateDate] [datetime] NULL,\r\n" +
	                        "[sz2_" + NazwaTabeli + "_UserName] [varchar](128) NULL,\r\n" +
	                        "[sz2_" + NazwaTabeli + "_PCName] [varchar](128) NULL,\r\n" +
                            strParent +
                            strParentID +
	                        "[sz2_" + NazwaTabeli + "_TransId] [int] NULL,\r\n" +
	                        "[sz2_" + NazwaTabeli + "_Sent] [bit] NULL,\r\n" +
	                        "[sz2_" + NazwaTabeli + "_Id] [int] IDENTITY(1,1) NOT NULL,\r\n" +
                         " CONSTRAINT [PK_zzd_sz2_" + NazwaTabeli + "_zmiany] PRIMARY KEY CLUSTERED \r\n" +
                        "(\r\n" +
	                        "[sz2_" + NazwaTabeli + "_Id] ASC\r\n" +
                        ")WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]\r\n" +
                        ") ON [PRIMARY]";

            // łączenie z bazą danych i wykonanie kwerendy 
            SqlConnection conx = new SqlConnection(conxStr);
            SqlCommand cmd = new SqlCommand(SzablonSQL, conx);
            conx.Open();
            try
            {
                // Any error is swallowed, including the table already existing when recreate is
                // false.
                cmd.ExecuteNonQuery();
            }
            catch { }
            conx.Close();
        }

        #endregion
    }
#endregion

}
