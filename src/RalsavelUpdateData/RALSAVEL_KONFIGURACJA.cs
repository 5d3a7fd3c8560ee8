using DevExpress.Xpo;
using System;

namespace RalsavelUpdateData
{
    public static class RALSAVEL_UPDATE
    {
        public class RALSAVEL_KONFIGURACJA : XPObject
        {
            public enum tryby_pracy
            {
                URUCHOMIENIE_SERWISU = 1
            }

            public RALSAVEL_KONFIGURACJA(Session session) : base(session)
            {
            }

            public DateTime TELEMETRIA_DATA_SYNCHR { get; set; }
            public int TELEMETRIA_CZESTOTLIWOSC { get; set; }
            public int TELEMETRIA_WIELKOSC_PAKIETOW { get; set; }
            public tryby_pracy TRYB_PRACY { get; set; }
        }
    }
}
