using System;
using System.Collections.Generic;
using Szpieg_2;

namespace Przyklad
{
    /// <summary>
    /// Przykład użycia biblioteki: śledzenie zmian kartoteki towarów.
    /// mono Example.exe "CONNECTION STRING"
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string conStr = args[0];

            // definicja śledzonych kolumn; klucz tabeli pochodzi z bazy danych
            List<CDBField> kolumny = new List<CDBField>
            {
                new CDBField("tw_Nazwa", "Nazwa towaru", "", "tw__Towar"),
                new CDBField("tw_Opis", "Opis towaru", "", "tw__Towar")
            };
            CTable towary = new CTable("tw__Towar", "tw_Symbol", conStr, kolumny);

            // tabela zmian i trigger, który ją wypełnia
            new Czzd_sz2_Tabela_zmiany(0, towary.TableName, conStr).CreateTable();
            new CTrigger(true, true, true, conStr) { Tabela = towary }.Create();

            // raport niewysłanych zmian
            string raport = new HTMLReport(towary, new CSSStyle()).GetReport(conStr);
            Console.WriteLine(raport == "" ? "Brak niewysłanych zmian w tabeli " + towary.TableName : raport);
        }
    }
}
