/*
 * Builds and installs a SQL Server trigger that records per-column changes of a tracked table into
 * that table's zzd_sz2_<table>_zmiany log table. CTrigger.Create first works out which actions
 * (insert, update, delete) any column tracks. It calls Tabela.GetKey, drops the old trigger, and
 * assembles one CREATE TRIGGER statement: a shared header declares variables and walks a cursor
 * over the keys found in INSERTED and DELETED. Each CDBField then appends its own GetSchema block,
 * which compares old and new values and inserts a log row. CFK lets a field log a value looked up
 * in another table instead of the raw column value, and the extra variables declared in Create
 * must match the names the field blocks use for the same table name.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;


namespace Szpieg_2
{   
     #region CFK

    /// <summary>
    /// Klasa przechowująca parametry FK
    /// </summary>
    public class CFK
    {

        #region STRUCTURE
        /// <summary>
        /// Column of FKTable that is compared against the tracked column's value to find the
        /// looked-up row.
        /// </summary>
        public string FKKeyField;
        /// <summary>
        /// Column of FKTable whose value is logged as OldVal and NewVal in place of the raw tracked
        /// value.
        /// </summary>
        public string FKValueField;
        /// <summary>
        /// Table the lookup reads; GetSchema uses the lookup only when both this and FKValueField
        /// are non-empty.
        /// </summary>
        public string FKTable;
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Konstruktor domyśłny
        /// </summary>
       public CFK()
        {
            // With empty names GetSchema falls back to logging the raw column value.
            this.FKKeyField = "";
            this.FKValueField = "";
            this.FKTable = "";
        }

        /// <summary>
        /// Konstruktor pozwajacy określić parametry FK
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Field"></param>
        /// <param name="Table"></param>
        public  CFK(string Key, string Field, string Table)
        {
            this.FKKeyField = Key;
            this.FKValueField = Field;
            this.FKTable = Table;
        }
        #endregion
    }
    
    
    #endregion

     #region CDBField
    /// <summary>
    ///  Klasa przechowująca dane o polach do śledzenia
    /// </summary>
    public class CDBField
    {
        #region STRUCTURE
        /// <summary>
        /// Tracked column; its name is also written as the NazwaKolumny value of every log row it
        /// produces.
        /// </summary>
        public string FNazwa;
        public string FOpis;
        public string FKey;
        /// <summary>
        /// Together with insert and delete, chooses the actions for which this column is logged;
        /// when all three are false GetSchema returns an empty string.
        /// </summary>
        public bool update;
        public bool insert;
        public bool delete;
        /// <summary>
        /// Selects the log table and the table-specific extra columns; CTrigger.Create overwrites
        /// it before calling GetSchema.
        /// </summary>
        public string TableName;
        /// <summary>
        /// Optional lookup; null means the raw value is logged.
        /// </summary>
        public CFK FK;
        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Domyślny konstruktor
        /// </summary>
        public CDBField()
        {
            // A new field tracks all three actions until the caller clears some of them.
            this.insert = true;
            this.update = true;
            this.delete = true;
            this.FNazwa = "";
            this.FOpis = "";
            this.FKey = "";
            this.TableName = "";
        }

        /// <summary>
        /// Konstruktor inicjujący podstawe dane o polu
        /// </summary>
        /// <param name="Nazwa">Nazwa kolumny w tabeli</param>
        /// <param name="Opis">Opis pola zrozumiały dla użytkownika końcowego</param>
        /// <param name="KolunaKlucz">Nazwa pola zawierającego wartość klucza podstawowego</param>
        /// <param name="Tabela">Nazwa tabeli w której znajduje się kolumna</param>
        /// <param name="oFK">Obiekt FK </param>
        public CDBField(string Nazwa, string Opis, string KolunaKlucz, string Tabela, CFK oFK=null)
        {
            this.insert = true;
            this.update = true;
            this.delete = true;
            this.FNazwa = Nazwa;
            this.FOpis = Opis;
            this.FKey = KolunaKlucz;
            this.TableName = Tabela;
            // oFK defaults to null, so a field built without it logs raw values.
            this.FK = oFK;
        }

        /// <summary>
        /// Konstruktor pozwający skopiować obiekt CDBField przypisując inną nazwę tabeli
        /// </summary>
        /// <param name="Original">Obiekt oryginalny</param>
        /// <param name="Tabela">Nazwa tabeli dla skopiowanego obiektu</param>
        public CDBField(CDBField Original, string Tabela)
        {
            this.FNazwa = Original.FNazwa;
            this.FOpis = Original.FOpis;
            this.FKey = Original.FKey;
            this.TableName = Tabela;
            this.insert = Original.insert;
            this.delete = Original.delete;
            this.update = Original.update;
            // The CFK reference is shared with Original, so changing that FK object's fields
            // affects both fields.
            this.FK = Original.FK;
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Metoda generująca fragment definicji triggera
        /// </summary>
        /// <returns>String</returns>
        public string GetSchema()
        {
            // A field that tracks no action adds nothing to the trigger body.
            if (!insert && !update && !delete) return "";
            string str = "";
            string kolumnyNazw = "";
            string zmienneNazw = "";
            string zmiennaDokTyp = "";
            string kolumnaDokTyp = "";
            string zmiennaParentID = "";
            string kolumnaParentID = "";

            // kolumnyNazw and zmienneNazw are matching column and variable lists; their entries must
            // stay in the same order so each value lands in its column.
            if (this.TableName == "dok_Pozycja")
            {
                // For dok_Pozycja the Parent column gets the document number (@Dok_Nr),
                // NazwaObiektu gets the product symbol (@SymbolTW) and ParentID gets the document
                // id; Create's DeclareInit fills these variables.
                kolumnyNazw = "sz2_dok_Pozycja_Parent,sz2_dok_Pozycja_NazwaObiektu,";
                zmienneNazw = "@Dok_Nr,@SymbolTW,";
                zmiennaParentID = "@ParentID,";
                kolumnaParentID = "sz2_dok_Pozycja_ParentID,";
            }
            // Address and bank-account rows log the contractor symbol and id; only bank accounts
            // also log the object type as DokTyp.
            if (TableName == "adr__Ewid" || this.TableName == "rb__RachBankowy")
            {
                kolumnyNazw = "sz2_" + TableName + "_Parent,";
                zmienneNazw = "@SymbolKH,";
                zmiennaParentID = "@ParentID,";
                kolumnaParentID = "sz2_" + TableName + "_ParentID,";
                if (TableName == "rb__RachBankowy")
                {
                    kolumnaDokTyp = "sz2_" + TableName + "_DokTyp,";
                    zmiennaDokTyp = "@DokTyp,";
                }
            }
            // Document and finance rows log their full number as NazwaObiektu and their type as
            // DokTyp; for any other table all these strings stay empty and only the base columns
            // are filled.
            if (TableName == "dok__Dokument" || TableName == "nz__Finanse")
            {
                kolumnyNazw = "sz2_" + TableName + "_NazwaObiektu,";
                zmienneNazw = "@DokNR,";
                kolumnaDokTyp = "sz2_" + TableName + "_DokTyp,";
                zmiennaDokTyp = "@DokTyp,";
            }
            // Logs a row only for the actions this field tracks (@Type is set before the cursor loop)
            // and only when the value changed; COALESCE to a single space treats NULL and ' ' as
            // equal. For an insert or delete one side is NULL, so any non-empty value counts as a
            // change.
            string typy = (insert ? ",'I'" : "") + (update ? ",'U'" : "") + (delete ? ",'D'" : "");
            // Example: with insert and update true and delete false, typy is ",'I','U'" and
            // Substring(1) leaves "'I','U'". The check at the top guarantees at least one flag is
            // set, so typy is never empty here.
            str = @"
                        IF @Type IN (" + typy.Substring(1) + @") AND EXISTS (SELECT *FROM INSERTED I FULL OUTER JOIN DELETED D ON I." + FKey + " = D." + FKey + @"  WHERE (I." + FKey + "=@ID OR D." + FKey + "=@ID) AND COALESCE(I." + FNazwa + ",' ')<>COALESCE(D." + FNazwa + ",' '))\r\n                        begin\r\n                        ";
           
           
            // With a lookup, the old and new values are FKValueField of the FKTable row whose
            // FKKeyField equals the tracked column in DELETED or INSERTED; when no row matches,
            // the variable becomes NULL.
            if (this.FK != null && this.FK.FKValueField != "" && this.FK.FKTable != "")
            {
                str += "set @OldVal = (SELECT " + FK.FKValueField + " FROM " + FK.FKTable + " WHERE " + FK.FKKeyField + "= (select  " + FNazwa + " from deleted where " + FKey + "=@ID))\r\n" +
                                     "                   set @NewVal = (SELECT " + FK.FKValueField + " FROM " + FK.FKTable + " WHERE " + FK.FKKeyField + "= (select " + FNazwa + " from inserted where " + FKey + "=@ID))\r\n" +
                        "                        ";
            }
            else
            { 
                // ob_Ilosc goes through CONVERT to varchar(max) with style 2; other columns are
                // converted implicitly when assigned to the VARCHAR(1000) variables.
                if (this.FNazwa != "ob_Ilosc") str += "set @OldVal = (select  " + FNazwa + " from deleted where " + FKey + "=@ID)\r\n" +
                                          "                       set @NewVal = (select " + FNazwa + " from inserted where " + FKey + "=@ID)\r\n" +
                        "            ";
                else str += "set @OldVal = convert(varchar(max),(select  " + FNazwa + " from deleted where " + FKey + "=@ID),2)\r\n" +
                                  "                       set @NewVal = convert(varchar(max),(select " + FNazwa + " from inserted where " + FKey + "=@ID),2)\r\n" +
                     "            ";
            
            }            
            
            // The column list and the VALUES list are built in parallel, with the table-specific
            // pieces appended in the same order on both sides, so a change to one side must be
            // mirrored on the other. These columns must exist in the log table;
            // Czzd_sz2_Tabela_zmiany.CreateTable adds Parent, ParentID and DokTyp for the same
            // table names used here.
            str+=" insert into zzd_sz2_" + TableName + "_zmiany (\r\n                       sz2_" + TableName + "_TransId,\r\n			           sz2_" + TableName + "_Typ,\r\n                       sz2_" + TableName + "_PK, \r\n                       sz2_" + TableName + "_NazwaKolumny, \r\n                       sz2_" + TableName + "_OldVal, \r\n                       sz2_" + TableName + "_NewVal, \r\n                       sz2_" + TableName + "_UpdateDate," + kolumnyNazw + kolumnaDokTyp + kolumnaParentID + "\r\n                       sz2_" + TableName + "_UserName ,\r\n                       sz2_" + TableName + "_PCName) \r\n" +
                    "                       VALUES(@TransID,\r\n" +
                    "                       @Type,\r\n" +
                    "                       @ID,\r\n" +
                    "                       '" + FNazwa + "',\r\n" +
                    "                       @OldVal,\r\n" +
                    "                       @NewVal,\r\n" +
                    "                       @UpdateDate,\r\n" + zmienneNazw + zmiennaDokTyp + zmiennaParentID + "\r\n" +
                    "                       @UserName,\r\n" +
                    "                       @PCName)";
           

            // Closes the begin opened after the IF; the trailing whitespace separates this block
            // from the next field's block.
            str += "end\r\n                     ";
            return str;
        }
        #endregion
    }
    #endregion

    #region CTrigger
    /// <summary>
    /// Klasa przechowująca i zawierająca metody operujące na kodzie triggera rejestrującego zmiany wprowadzone do śledzonej tabeli
    /// </summary>
    public class CTrigger
    {
        #region STRUCTURE
        /// <summary>
        /// CheckIUD overwrites insert, update and delete from the columns, so the values passed to
        /// the constructor do not limit what Create builds.
        /// </summary>
        public bool insert;
        public bool update;
        public bool delete;
        /// <summary>
        /// Used by Drop, Create and GetKey; the parameterless constructor leaves it null, so it
        /// must be assigned before those calls.
        /// </summary>
        public string conxStr;
        /// <summary>
        /// Must be set before Drop or Create, because both read its name and Create also reads its
        /// columns.
        /// </summary>
        public CTable Tabela=null;
        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Konstruktor pozwalajacy określić czy trigger dotycz akcji w obrębie tabeli
        /// </summary>
        /// <param name="i">zmiany typu insert</param>
        /// <param name="u">zmiany typu update</param>
        /// <param name="d">zmiany typu delete</param>
        public CTrigger(bool i,bool u,bool d,string conStr)
        {
            this.conxStr = conStr;
            this.insert = i;
            this.update = u;
            this.delete = d;
        }

        /// <summary>
        /// Konstruktor domyślny
        /// </summary>
        public CTrigger()
        {
            this.insert = false;
            this.update = false;
            this.delete = false;
        }
        #endregion

        #region METHODS

        /// <summary>
        /// Usunięcie triggera bez wprowadzonych zmian - nie usuwa zapisanych wczęśniej zmian
        /// </summary>
        public void Drop()
        {
            // The trigger name depends only on the table, so Create's drop-and-recreate replaces
            // the previous trigger.
            string triggerName = "zzd_s2_" + Tabela.TableName;
            // usunięcie trigerów aktualizacyjnych
            string SzablonSQL = @"if EXISTS (SELECT name FROM sysobjects WHERE name = '" + triggerName + "' AND type = 'TR' ) drop trigger [" + triggerName + "]";
            // A new connection is opened for each call and is closed in finally even if the drop
            // fails.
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
        /// Sets each flag to the OR of that flag over all columns and reports whether any flag is
        /// set; with no columns, all three stay false.
        /// </summary>
        private bool CheckIUD()
        {
            this.insert = false;
            this.update = false;
            this.delete = false;

            for (int i = 0; i < Tabela.Columns.Count; i++) 
            { 
                if (Tabela.Columns[i].insert) this.insert=true;
                if (Tabela.Columns[i].update) this.update = true;
                if (Tabela.Columns[i].delete) this.delete = true;
            }
            return this.insert || this.update || delete;
        }

        /// <summary>
        /// Metoda tworząca trigger rejestrujący zmiany w tabeli
        /// </summary>
        public void Create()
        {
            // When no column tracks any action, nothing changes and the existing trigger is left
            // in place.
            if (!CheckIUD()) return;
            // Must run before Tabela.KeyColumn is read in the cursor query below.
            Tabela.GetKey(this.conxStr);
            string triggerName = "zzd_s2_" + Tabela.TableName;
            // The variables declared in DeclareZm must carry the names that CDBField.GetSchema
            // writes into the log insert for the same table. DeclareInit is placed inside the
            // WHILE loop, so it fills these variables again for each cursor row.
            string DeclareZm="";
            string DeclareInit = "";
            if (Tabela.TableName == "dok_Pozycja")
            {
                DeclareZm = ",@Dok_Nr VARCHAR(20),@ParentID INT,@SymbolTW VARCHAR(50)";
                // The document id is ob_DokHanId, or ob_DokMagId when that is NULL, taken from
                // INSERTED or else from DELETED. An item with no document keeps all three
                // variables NULL because of the reset at the start.
                DeclareInit = @"SELECT @Dok_Nr=NULL,@ParentID=NULL,@SymbolTW=NULL
                                 IF((SELECT ISNULL(ISNULL(I.ob_DokHanId,D.ob_DokHanId),ISNULL(I.ob_DokMagId,D.ob_DokMagId)) FROM INSERTED I FULL OUTER JOIN DELETED D ON I.ob_Id = D.ob_Id where (I.ob_Id=@ID or D.ob_Id=@ID)) IS NOT NULL)
                                 SELECT @Dok_Nr=(select dok_NrPelny FROM dok__Dokument where dok_Id=(SELECT ISNULL(ISNULL(I.ob_DokHanId,D.ob_DokHanId),ISNULL(I.ob_DokMagId,D.ob_DokMagId))FROM INSERTED I FULL OUTER JOIN DELETED D ON I.ob_Id = D.ob_Id where (I.ob_Id=@ID or D.ob_Id=@ID))),
                                        @ParentID=(select dok_Id FROM dok__Dokument where dok_Id=(SELECT ISNULL(ISNULL(I.ob_DokHanId,D.ob_DokHanId),ISNULL(I.ob_DokMagId,D.ob_DokMagId))FROM INSERTED I FULL OUTER JOIN DELETED D ON I.ob_Id = D.ob_Id where (I.ob_Id=@ID or D.ob_Id=@ID))),
                                        @SymbolTW=(select tw_Symbol FROM tw__Towar where tw_Id=(SELECT ISNULL(I.ob_TowId,D.ob_TowId) FROM INSERTED I FULL OUTER JOIN DELETED D ON I.ob_Id = D.ob_Id where (I.ob_Id=@ID or D.ob_Id=@ID)))";
            }
            if (Tabela.TableName == "adr__Ewid")
            {
                DeclareZm = ",@SymbolKH VARCHAR(50),@ParentID INT";
                // Same pattern for addresses: a non-NULL adr_IdObiektu is read as a kh__Kontrahent
                // id, which gives the contractor symbol and id.
                DeclareInit = @"SELECT @SymbolKH=NULL,@ParentID=NULL
                                 IF((SELECT ISNULL(I.adr_IdObiektu,D.adr_IdObiektu)  FROM INSERTED I FULL OUTER JOIN DELETED D ON I.adr_Id = D.adr_Id where (I.adr_Id=@ID or D.adr_Id=@ID)) IS NOT NULL)
                                 SELECT @SymbolKH=(select kh_Symbol FROM kh__Kontrahent where kh_Id=(SELECT ISNULL(I.adr_IdObiektu,D.adr_IdObiektu)FROM INSERTED I FULL OUTER JOIN DELETED D ON I.adr_Id = D.adr_Id where (I.adr_Id=@ID or D.adr_Id=@ID))),
                                        @ParentID=(select kh_Id FROM kh__Kontrahent where kh_Id=(SELECT ISNULL(I.adr_IdObiektu,D.adr_IdObiektu)FROM INSERTED I FULL OUTER JOIN DELETED D ON I.adr_Id = D.adr_Id where (I.adr_Id=@ID or D.adr_Id=@ID)))";
            }
            if (Tabela.TableName == "rb__RachBankowy")
            {
                DeclareZm = ",@SymbolKH VARCHAR(50),@ParentID INT,@DokTyp INT";
                // Bank accounts follow the address pattern and also take rb_TypObiektu as @DokTyp.
                DeclareInit =  @"SELECT @SymbolKH=NULL,@ParentID=NULL,@DokTyp=NULL
                                 IF((SELECT ISNULL(I.rb_IdObiektu,D.rb_IdObiektu)  FROM INSERTED I FULL OUTER JOIN DELETED D ON I.rb_Id = D.rb_Id where (I.rb_Id=@ID or D.rb_Id=@ID)) IS NOT NULL)
                                 SELECT @SymbolKH=(select kh_Symbol FROM kh__Kontrahent where kh_Id=(SELECT ISNULL(I.rb_IdObiektu,D.rb_IdObiektu)FROM INSERTED I FULL OUTER JOIN DELETED D ON I.rb_Id = D.rb_Id where (I.rb_Id=@ID or D.rb_Id=@ID))),
                                        @ParentID=(select kh_Id FROM kh__Kontrahent where kh_Id=(SELECT ISNULL(I.rb_IdObiektu,D.rb_IdObiektu)FROM INSERTED I FULL OUTER JOIN DELETED D ON I.rb_Id = D.rb_Id where (I.rb_Id=@ID or D.rb_Id=@ID))),
                                        @DokTyp =(SELECT ISNULL(I.rb_TypObiektu,D.rb_TypObiektu)FROM INSERTED I FULL OUTER JOIN DELETED D ON I.rb_Id = D.rb_Id where (I.rb_Id=@ID or D.rb_Id=@ID))";
            }
            if (Tabela.TableName == "dok__Dokument")
            {
                DeclareZm = ",@DokNR VARCHAR(50),@DokTyp INT";
                // No reset is needed here, because both assignments run for every row and yield
                // NULL when nothing matches.
                DeclareInit = @"SELECT @DokNR =(SELECT ISNULL(I.dok_NrPelny,D.dok_NrPelny)FROM INSERTED I FULL OUTER JOIN DELETED D ON I.dok_Id = D.dok_Id where (I.dok_Id=@ID or D.dok_Id=@ID)),
                                        @DokTyp =(SELECT ISNULL(I.dok_Typ,D.dok_Typ)FROM INSERTED I FULL OUTER JOIN DELETED D ON I.dok_Id = D.dok_Id where (I.dok_Id=@ID or D.dok_Id=@ID))";
            }
            if (Tabela.TableName == "nz__Finanse")
            {
                DeclareZm = ",@DokNR VARCHAR(50),@DokTyp INT";
                DeclareInit = @"SELECT @DokNR =(SELECT ISNULL(I.nzf_NumerPelny,D.nzf_NumerPelny)FROM INSERTED I FULL OUTER JOIN DELETED D ON I.nzf_Id = D.nzf_Id  where (I.nzf_Id=@ID or D.nzf_Id=@ID)),
                                 @DokTyp =(SELECT ISNULL(I.nzf_Typ,D.nzf_Typ)FROM INSERTED I FULL OUTER JOIN DELETED D ON I.nzf_Id = D.nzf_Id where (I.nzf_Id=@ID or D.nzf_Id=@ID))";
            }
            // Dropped first so that the trigger name is free for the CREATE below.
            this.Drop();

            if (this.Tabela.Columns.Count>0)
            {
                 // @TransID is one more than the highest TransId already logged; for example, a
                 // maximum of 41 gives 42 to every row this firing logs. @Type is 'U' when both
                 // pseudo-tables have rows, 'I' with only INSERTED and 'D' otherwise. The cursor
                 // yields one key per row of the full outer join, the user and PC names come from
                 // the pd_sesja row of the current @@spid, and @UpdateDate is text formatted as
                 // yyyymmdd hh:mi:ss:mmm.
                 string SzablonSQL = "CREATE TRIGGER [dbo].[" + triggerName + "] ON [dbo]." + "[" + Tabela.TableName + "] WITH ENCRYPTION FOR INSERT, UPDATE, DELETE\r\n" +
                            @"AS
                            DECLARE @TransID INT,
		                            @UpdateDate VARCHAR(21) ,
		                            @UserName VARCHAR(128) ,
		                            @PCName VARCHAR(128), 
		                            @Type CHAR(1),
                                    @NewVal VARCHAR(1000),
                                    @OldVal VARCHAR(1000),
		                            @ID INT
                                    "+ DeclareZm+@"

                            SELECT  @UserName = (select uz_Imie+' '+uz_Nazwisko from pd_sesja inner join pd_Uzytkownik on ss_uid=uz_Id where ss_spid = @@spid) ,
		                            @PCName = (select ss_hid from pd_sesja where ss_spid = @@spid) ,
		                            @TransID=(select ISNULL(max(sz2_" + Tabela.TableName + "_TransId),0)+1 from zzd_sz2_" + Tabela.TableName + @"_zmiany),
		
                                    @UpdateDate = CONVERT(VARCHAR(8), GETDATE(), 112) 
                                           + ' ' + CONVERT(VARCHAR(12), GETDATE(), 114)

                             DECLARE pozycja_cursor CURSOR FOR 
							 SELECT ISNULL(I." + Tabela.KeyColumn + ",D." + Tabela.KeyColumn + @") as ID
							 FROM INSERTED I FULL OUTER JOIN DELETED D ON I." + Tabela.KeyColumn + " = D." + Tabela.KeyColumn + @"
						     OPEN pozycja_cursor;
                             FETCH NEXT FROM pozycja_cursor 
							 INTO @ID;

                            IF EXISTS (SELECT * FROM inserted)
                                   IF EXISTS (SELECT * FROM deleted)
                                           SELECT @Type = 'U'
                                   ELSE
                                           SELECT @Type = 'I'
                            ELSE
                                   SELECT @Type = 'D'

                            WHILE @@FETCH_STATUS = 0
                            BEGIN 
                            " + DeclareInit;



                // Each field's TableName is set to this table, so its block writes to this table's
                // log whatever table the field was built with.
                foreach (CDBField Pole in Tabela.Columns)
                {
                    Pole.TableName = Tabela.TableName;
                    SzablonSQL += Pole.GetSchema();
                }
                // The next key is fetched at the end of the loop body so the WHILE test sees its
                // fetch status.
                SzablonSQL += @"FETCH NEXT FROM pozycja_cursor 
			             INTO @ID;
		                 END
		                 CLOSE pozycja_cursor;
		                 DEALLOCATE pozycja_cursor;";

                // The whole trigger is created in one batch on its own connection, which is closed
                // in finally.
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
        }
        #endregion
    }

    #endregion
}
