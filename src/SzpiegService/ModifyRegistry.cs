using Microsoft.Win32;

namespace Utility.ModifyRegistry
{
    /// <summary>
    ///     Odczyt ustawień z rejestru (gałąź LocalMachine)
    /// </summary>
    public class ModifyRegistry
    {
        /// <summary>
        ///     Klucz w gałęzi LocalMachine, np. SOFTWARE\JALNOREL\SZPIEG2
        /// </summary>
        public string SubKey = "SOFTWARE";

        /// <summary>
        ///     Zwraca wartość tekstową lub null, gdy nie ma klucza albo wartości
        /// </summary>
        public string Read(string KeyName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKey))
            {
                if (key == null)
                {
                    return null;
                }
                object value = key.GetValue(KeyName);
                return value == null ? null : value.ToString();
            }
        }
    }
}
