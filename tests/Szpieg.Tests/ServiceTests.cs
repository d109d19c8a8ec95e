/*
 * Runs ServiceSpy through its start and stop handlers against a fresh Baza, with the Mono registry
 * and event log redirected into a temporary folder by environment variables. It checks the order
 * of the messages the service logs as its settings become available. A second test checks that
 * ProjectInstaller installs the service under the service's own name with automatic start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Szpieg_2;
using SzpiegService;
using Xunit;

namespace Szpieg.Tests
{
    public class ServiceTests
    {
        private static string[] Entries()
        {
            return new EventLog("Log Szpieg2").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }

        private static void WaitFor(string message, int count)
        {
            // Polls every 100 ms for up to 300 rounds, about 30 seconds, and returns quietly on
            // timeout, so a missing message surfaces in the assertions below.
            for (int i = 0; i < 300 && Entries().Count(e => e == message) < count; i++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void TicksLogMissingSettingsThenTheRefusedLicence()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "szpieg-service-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "eventlog"));
            using (Baza baza = new Baza())
            {
                string settings = Path.Combine(folder, "Konfiguracja.xml");
                // The shipped configuration is copied with its first connection string pointed at
                // the fresh database.
                Configuration c = Configuration.Deserialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Konfiguracja.xml"));
                c.ConxStrs[0] = baza.ConnectionString;
                Configuration.Serialize(settings, c);
                ServiceSpy service = new ServiceSpy();
                // OnStart and OnStop are protected, so they are reached by reflection.
                MethodInfo onStart = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
                MethodInfo onStop = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);

                onStart.Invoke(service, new object[] { new string[0] });
                // No registry value names a settings file yet, so the first round logs missing
                // settings.
                WaitFor("Brak pliku konfiguracyjnego lub informacji o bazie danych", 1);
                // The settings path is written only now. The next round then reads it, is refused
                // the licence, still finishes the mail step and stores today's date as the last
                // sending date.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\JALNOREL\SZPIEG2").SetValue("CONFIG", settings);
                WaitFor("Zakończono wysyłkę Maili", 1);
                onStop.Invoke(service, null);

                Assert.Equal(new[]
                {
                    "Uruchomiono usługę",
                    "Pobieranie konfiguracji",
                    "Brak pliku konfiguracyjnego lub informacji o bazie danych",
                    "Pobieranie konfiguracji",
                    "Nieprawidłowa licencja",
                    "Zakończono wysyłkę Maili",
                    "Zatrzymano usługę"
                }, Entries());
                Assert.Equal(DateTime.Today, Configuration.Deserialize(settings).DatyOstatniejWysylki);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void InstallerInstallsTheServiceByItsOwnName()
        {
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal(new ServiceSpy().ServiceName, installer.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, installer.StartType);
        }
    }
}
