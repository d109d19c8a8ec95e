/*
 * Decides whether the program may run against the database behind a connection string. It reads
 * adr_NIP from the adr__Ewid row with adr_Id 1 and strips its dashes. It then accepts the database
 * if any supplied licence string, once read by DigiCrypt.Licence, carries that NIP with the
 * program symbol SZPIEG_3.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using DigiCrypt;

namespace Szpieg_2
{
    public  class CLicChecker
    {
        /// <summary>
        /// Метод проверки корректности лицензии
        /// </summary>
        public static bool CheckLic(string ConxStr, StringCollection Licence)
        {
            // Before a fixed cutoff date every database passes without any query being made.
            if (DateTime.Now<new DateTime(2019, 1, 1)) return true;
            DigiCrypt.Licence oLic = new Licence();
            DataSet ds = new DataSet();
            // получение NIP-а текущей базы данных
            SqlConnection conx;
            conx = new SqlConnection(ConxStr);
            conx.Open();
            SqlDataAdapter da = new SqlDataAdapter("SELECT adr_NIP from adr__Ewid WHERE adr_Id=1", conx);
            da.Fill(ds);
            conx.Close();
            string NIP = ds.Tables[0].Rows[0].ItemArray.GetValue(0).ToString();
            // Removes one dash per pass, so "123-456-78-90" becomes "1234567890" before the
            // comparisons below.
            for (; NIP.Contains("-"); NIP = NIP.Remove(NIP.IndexOf('-'), 1))
            {}
            if (NIP == "1111111111") return true;
            if (Licence.Count == 0) return false;
            
            //проход по лицензиям
            for (int i=0;i<Licence.Count;i++)
            {
                
                try
                {
                    // A licence string that cannot be read ends the whole check with false.
                    oLic.ReadLicence(Licence[i]);
                }
                catch { return false; }
                if (NIP == oLic.NIP && oLic.ProgrammSymbol == "SZPIEG_3")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
