using System;
using System.IO;

namespace TorsaNix
{
    public static class LogZdarzen
    {
        public static void dodaj_log(string tresc, bool blad, bool serwis)
        {
            string wpis = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (blad ? " BŁĄD: " : " ") + tresc + Environment.NewLine;
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telemetria.log"), wpis);
            if (serwis == false)
            {
                Console.Write(wpis);
            }
        }
    }
}
