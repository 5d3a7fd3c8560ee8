using RalsavelUpdateData;
using System;
using TorsaNix.Telemetria;

namespace TorsaNix
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            RALSAVEL_UPDATE.RALSAVEL_KONFIGURACJA konf = Polaczenie.uwork.FindObject<RALSAVEL_UPDATE.RALSAVEL_KONFIGURACJA>(null);
            if (konf == null)
            {
                konf = new RALSAVEL_UPDATE.RALSAVEL_KONFIGURACJA(Polaczenie.uwork);
            }
            Synchronizacja.synchronizuj(Array.IndexOf(args, "/testowy") >= 0, konf);
        }
    }
}
