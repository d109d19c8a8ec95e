/*
 * Windows service that periodically builds HTML change reports from database tables and mails
 * them. OnStart arms a timer, and each Timer_Elapsed tick reloads the configuration from the
 * registry and decides whether a run is due, either on a fixed interval or once a day at a set
 * time. For each licensed connection string it loads the table definitions through GetChanges,
 * renders one report per table with HTMLReport, and saves and mails each non-empty report through
 * SendMail. It can then purge old rows with DeleteOldData. CONFIG and the table fields are shared
 * state rewritten on each tick, and the timer is disabled while a tick runs to keep ticks from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Net.Mail;
using System.ServiceProcess;
using System.Threading;

using Szpieg_2;

using Timer = System.Timers.Timer;


namespace SzpiegService
{
    /// <summary>
    ///     Usługa programu Szpieg do wysyłania maili z raportami
    /// </summary>
    public class ServiceSpy : ServiceBase
    {
        #region Private Fields

        /// <summary>
        /// Reloaded from the registry at the start of each tick; GetChanges, SendMail and
        /// DeleteOldData all read it, so they depend on Timer_Elapsed having assigned it first.
        /// </summary>
        private Configuration CONFIG;
        private IContainer components;


        /// <summary>
        /// Table definitions rebuilt from CONFIG by GetChanges for each connection string; they
        /// stay null until the first successful load.
        /// </summary>
        private CDokTable FS;
        private CDokTable FZ;
        private CDokTable KH;
        private CDokTable KP;
        private CDokTable KW;
        private CDokTable PW;
        private CDokTable PZ;
        private CDokTable RW;
        private CDokTable WZ;
        private CDokTable ZD;
        private CDokTable ZK;
        private CTable ADR;
        /// <summary>
        /// Source and log are redirected in the constructor, which overrides the Application log
        /// set in InitializeComponent.
        /// </summary>
        private EventLog eventLog1;
        private CTable POZ;
        private CTable RACH;
        private CTable TW;
        /// <summary>
        /// Created in OnStart, so OnStop relies on OnStart having run.
        /// </summary>
        private Timer timer1;

        #endregion

        #region Public Constructors

        public ServiceSpy()
        {
            InitializeComponent();
            // Creating an event source normally needs administrative rights, which the LocalSystem
            // account chosen by the installer has.
            if (!EventLog.SourceExists("Szpieg2"))
            {
                EventLog.CreateEventSource("Szpieg2", "Log Szpieg2");
            }
            eventLog1.Source = "Szpieg2";
            eventLog1.Log = "Log Szpieg2";
        }

        #endregion

        #region Protected Methods


        /// <summary>
        ///     Co zrobić przy starcie usługi
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // The first tick comes 10 seconds after start; Timer_Elapsed then replaces the
            // interval according to the configured mode.
            timer1 = new Timer(10000); // co 10 sekund
            timer1.Elapsed += Timer_Elapsed;
            eventLog1.WriteEntry("Uruchomiono usługę");
            timer1.Enabled = true;
        }

        /// <summary>
        ///     Co zrobić przy zatrzymaniu usługi
        /// </summary>
        protected override void OnStop()
        {
            // Stops future ticks only; it does not interrupt a tick that is already running.
            timer1.Enabled = false;
            eventLog1.WriteEntry("Zatrzymano usługę");
        }

        #endregion

        #region Private Methods

        /// <summary>
        ///     Wczytuje definicje tabel z konfiguracji
        ///     Zapisuje komunikat do dziennika w przypadku błędu
        /// </summary>
        /// <param name="conSTR">String połączenia</param>
        private void GetChanges(string conSTR)
        {
            // If one Deserialize call throws, the fields assigned before it hold the new
            // definitions and the later ones keep their earlier values (null on the first run);
            // the error is only logged, so Timer_Elapsed carries on with whatever was loaded.
            try
            {
                FS = CDokTable.Deserialize(CONFIG.FS);
                PW = CDokTable.Deserialize(CONFIG.PW);
                RW = CDokTable.Deserialize(CONFIG.RW);
                FZ = CDokTable.Deserialize(CONFIG.FZ);
                WZ = CDokTable.Deserialize(CONFIG.WZ);
                PZ = CDokTable.Deserialize(CONFIG.PZ);
                ZK = CDokTable.Deserialize(CONFIG.ZK);
                ZD = CDokTable.Deserialize(CONFIG.ZD);
                KP = CDokTable.Deserialize(CONFIG.KP);
                KW = CDokTable.Deserialize(CONFIG.KW);
                TW = CTable.Deserialize(CONFIG.TW);
                KH = CDokTable.Deserialize(CONFIG.KH);
                ADR = CTable.Deserialize(CONFIG.ADR);
                RACH = CTable.Deserialize(CONFIG.RACH);
                POZ = CTable.Deserialize(CONFIG.POZ);
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry("Wystąpił błąd podczas wczytywania konfiguracji: " + ex.Message + "\n" +
                                     ex.InnerException, EventLogEntryType.Error);
            }
        }


        /// <summary>
        ///     Usuwa dane z tabel, które mają swoji wysłane zmiany starsze niż podana liczba dni
        /// </summary>
        /// <param name="Days">Liczba dni</param>
        /// <param name="Cstr">Connection String</param>
        private void DeleteOldData(int Days, string Cstr)
        {
            // Every table is purged with the same day count and connection string; an exception
            // from any call skips the remaining purges and reaches the outer catch in
            // Timer_Elapsed.
            FS.DeleteOldData(Days, Cstr);
            KP.DeleteOldData(Days, Cstr);
            TW.DeleteOldData(Days, Cstr);
            KH.DeleteOldData(Days, Cstr);
            ADR.DeleteOldData(Days, Cstr);
            RACH.DeleteOldData(Days, Cstr);
            POZ.DeleteOldData(Days, Cstr);
        }


        /// <summary>
        ///     Wysyła maila z przygotowanym HTML wszystkim adresom w liście maili
        ///     Wyświetla komunikaty w przypadku błędu
        /// </summary>
        /// <param name="HTML">HTML wiadomości</param>
        /// <param name="CustomTitle">Własny tytuł maila (dodawany do domyślnego)</param>
        private void SendMail(string HTML, string CustomTitle = "")
        {
            MailMessage mail = new MailMessage();
            SmtpClient SmtpServer = new SmtpClient();
            SmtpServer.Host = CONFIG.SMTPServ;
            SmtpServer.Port = CONFIG.SMTPPort;
            mail.From = new MailAddress(CONFIG.SMTPUser);
            // With TematMaila "Raport" and CustomTitle "Abc", the subject becomes "Raport (Abc)";
            // the default empty title still yields "Raport ()".
            mail.Subject = CONFIG.TematMaila + " (" + CustomTitle + ")";
            // When authentication is on, the stored password is decrypted with
            // CryptorEngine.Decrypt and paired with SMTPUser, which is also the sender address.
            if (CONFIG.SMTPUwiezytelnienie)
            {
                SmtpServer.UseDefaultCredentials = false;
                SmtpServer.Credentials = new System.Net.NetworkCredential(CONFIG.SMTPUser,
                                                                           CryptorEngine.Decrypt(CONFIG.SMTPPasswd,
                                                                                                 true));
            }
            else
            {
                SmtpServer.UseDefaultCredentials = true;
            }
            if (CONFIG.SMTPSSL)
            {
                SmtpServer.EnableSsl = true;
            }
            else
            {
                SmtpServer.EnableSsl = false;
            }
            mail.To.Clear();
            // Each configured address becomes a recipient; this step is outside the try block, so
            // a malformed address throws straight to the caller.
            foreach (string el in CONFIG.emails)
            {
                mail.To.Add(el);
            }
            mail.IsBodyHtml = true;
            mail.Body = HTML;
            try
            {
                SmtpServer.Send(mail);
            }
            catch (SmtpException ex)
            {
                eventLog1.WriteEntry("Wystąpił błąd: " + ex.Message + "\n" + ex.InnerException, EventLogEntryType.Error);
            }
            finally
            {
                mail.Dispose();
                SmtpServer.Dispose();
            }
        }


        /// <summary>
        ///     Odpowiada za wykonywanie czynności w określonych interwałach, odgrywa w pewnym sensie rolę pętli
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the timer is stopped
            // for the length of the run to keep ticks from overlapping; each exit path below turns
            // it back on.
            timer1.Enabled = false;
            try
            {
                eventLog1.WriteEntry("Pobieranie konfiguracji");
                Utility.ModifyRegistry.ModifyRegistry key = new Utility.ModifyRegistry.ModifyRegistry();
                key.SubKey = @"SOFTWARE\JALNOREL\SZPIEG2";
                // The configuration is read on every tick, so changes written to the registry take
                // effect without restarting the service.
                string regCONF = key.Read("CONFIG");
                CONFIG = Configuration.Deserialize(regCONF);
                // Without connection strings there is nothing to report on; the tick is skipped
                // and retried at the current interval.
                if (CONFIG.ConxStrs == null)
                {
                    eventLog1.WriteEntry("Brak pliku konfiguracyjnego lub informacji o bazie danych",
                                         EventLogEntryType.Error);
                    timer1.Enabled = true;
                    return;
                }
                // A TIME of -1 selects daily mode: one run per day, once the configured hour and
                // minute have passed, checked every 5 minutes (300000 ms).
                if (CONFIG.TIME == -1)
                {
                    // DatyOstatniejWysylki is set to today after a run, so later ticks on the same
                    // day stop here.
                    if (CONFIG.DatyOstatniejWysylki >= DateTime.Today)
                    {
                        timer1.Enabled = true;
                        return;
                    }
                    if (timer1.Interval != 300000)
                    {
                        timer1.Interval = 300000;
                    }
                    // Ustalanie dokładnej godziny teraz na podstawie podanego czasu:
                    DateTime Today = DateTime.Today;
                    // For example, GodzinaWysylkiMaila 14 and MinutaWysylkiMaila 30 give today at
                    // 14:30; a tick at 14:27 waits, and the next tick, about 14:32, runs.
                    TimeSpan MailTime = new TimeSpan(CONFIG.GodzinaWysylkiMaila, CONFIG.MinutaWysylkiMaila, 0);
                    Today = Today + MailTime;
                    if (DateTime.Now < Today)
                    {
                        timer1.Enabled = true;
                        return;
                    }
                }
                else
                {
                    // Otherwise TIME is a period in seconds: 60 gives an interval of 60000 ms.
                    timer1.Interval = CONFIG.TIME*1000;
                }
                // Databases are processed one after another; a failed licence check skips only
                // that connection string, but an exception in any report ends the whole loop
                // through the outer catch.
                foreach (string CS in CONFIG.ConxStrs)
                {
                    // Sprawdzanie licencji przed przystąpieniem do działania:
                    bool Licencja = CLicChecker.CheckLic(CS, CONFIG.Licence);
                    if (!Licencja)
                    {
                        eventLog1.WriteEntry("Nieprawidłowa licencja", EventLogEntryType.Error);
                        continue;
                    }
                    // Reloads every table definition from CONFIG before each database.
                    GetChanges(CS);
                    // An empty result means there is no report, so nothing is saved or mailed; the
                    // document reports pass POZ as their sub-table.
                    string out_html = new HTMLReport(FS, CONFIG.Styl, POZ).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach FS");
                    }
                    out_html = new HTMLReport(FZ, CONFIG.Styl, POZ).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach FZ");
                    }
                    out_html = new HTMLReport(WZ, CONFIG.Styl, POZ).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach WZ");
                    }
                    out_html = new HTMLReport(PW, CONFIG.Styl, POZ).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach PW");
                    }
                    out_html = new HTMLReport(PZ, CONFIG.Styl, POZ).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach PZ");
                    }
                    out_html = new HTMLReport(RW, CONFIG.Styl, POZ).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach RW");
                    }
                    out_html = new HTMLReport(ZK, CONFIG.Styl, POZ).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach ZK");
                    }
                    out_html = new HTMLReport(ZD, CONFIG.Styl, POZ).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach ZD");
                    }
                    // KP and KW get a null sub-table; the cast selects the constructor overload
                    // that takes a single CTable.
                    out_html = new HTMLReport(KP, CONFIG.Styl, (CTable)null).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach KP");
                    }
                    out_html = new HTMLReport(KW, CONFIG.Styl, (CTable)null).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w dokumentach KW");
                    }
                    // TW uses the two-argument constructor, with no sub-table.
                    out_html = new HTMLReport(TW, CONFIG.Styl).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w kartotece towarów");
                    }
                    List<CTable> subtables = new List<CTable>();
                    subtables.Add(ADR);
                    subtables.Add(RACH);
                    // KH is the one report with more than one sub-table: ADR and RACH are passed
                    // as a list.
                    out_html = new HTMLReport(KH, CONFIG.Styl, subtables).GetReport(CS, null);
                    if (out_html != "")
                    {
                        HTMLReport.SaveReport(out_html);
                        SendMail(out_html, "Zmiany w kartotece kontrahentów");
                    }
                    // Usuwanie starych rekordów
                    if (CONFIG.DeleteSent) 
                    {
                        // Runs after this database's reports, only when DeleteSent is on, with
                        // DeleteSentDays as the age limit in days.
                        DeleteOldData(CONFIG.DeleteSentDays, CS);
                    }
                }
                // A separate try keeps a failed save out of the outer catch, which would drop the
                // interval to one minute; the date is written in interval mode as well.
                try
                {
                    CONFIG.DatyOstatniejWysylki = DateTime.Today;
                    // Serialize receives the registry string read at the start of this tick
                    // together with the updated settings.
                    Configuration.Serialize(regCONF, CONFIG);
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry("Wystąpił błąd podczas zapisu daty wysyłki: " + ex.Message + "\n" +
                                         ex.InnerException, EventLogEntryType.Error);
                }
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry("Wystąpił błąd: " + ex.Message + "\n" + ex.InnerException, EventLogEntryType.Error);
                // After an error the next attempt comes in one minute; a later tick that gets past
                // the early checks sets the interval back to TIME*1000, or to 300000 in daily
                // mode.
                timer1.Interval = 60000;
            }
            // Logged on every path that does not return early, including after an error.
            eventLog1.WriteEntry("Zakończono wysyłkę Maili");
            timer1.Enabled = true;
        }

        private void eventLog1_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
        }

        /// <summary>
        /// Releases the designer container if there is one, then the base service resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// BeginInit and EndInit bracket the EventLog setup so its properties are applied together;
        /// ServiceName has to match the name the installer registers.
        /// </summary>
        private void InitializeComponent()
        {
            eventLog1 = new EventLog();
            ((ISupportInitialize)(eventLog1)).BeginInit();
            //
            // eventLog1
            // 
            eventLog1.Log = "Application";
            eventLog1.EntryWritten += eventLog1_EntryWritten;
            //
            // ServiceSpy
            //
            ServiceName = "ServiceSpy";
            ((ISupportInitialize)(eventLog1)).EndInit();
        }

        #endregion
    }
}
