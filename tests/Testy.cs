using DevExpress.Xpo;
using RalsavelUpdateData;
using System;
using System.IO;
using TorsaNix;
using TorsaNix.Telemetria;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testy
{
    public class Testy
    {
        [Fact]
        public void harmonogram_synchronizacji()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test_konfiguracja.xml"));
            var konf = new RALSAVEL_UPDATE.RALSAVEL_KONFIGURACJA(Polaczenie.uwork);
            DateTime teraz = DateTime.Now.AddHours(-1);
            konf.TELEMETRIA_DATA_SYNCHR = teraz;
            konf.TELEMETRIA_CZESTOTLIWOSC = 2;
            konf.TELEMETRIA_WIELKOSC_PAKIETOW = 7;
            Synchronizacja.synchronizuj(false, konf);
            Assert.Equal(teraz, konf.TELEMETRIA_DATA_SYNCHR);
            Assert.Equal(7, konf.TELEMETRIA_WIELKOSC_PAKIETOW);
            Assert.Null(new UnitOfWork().FindObject<RALSAVEL_UPDATE.RALSAVEL_KONFIGURACJA>(null));

            konf.TELEMETRIA_DATA_SYNCHR = DateTime.Now.AddHours(3);
            konf.TELEMETRIA_CZESTOTLIWOSC = 0;
            konf.TELEMETRIA_WIELKOSC_PAKIETOW = 0;
            Synchronizacja.synchronizuj(false, konf);
            var zapisana = new UnitOfWork().FindObject<RALSAVEL_UPDATE.RALSAVEL_KONFIGURACJA>(null);
            Assert.InRange(zapisana.TELEMETRIA_DATA_SYNCHR, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(24, zapisana.TELEMETRIA_CZESTOTLIWOSC);
            Assert.Equal(100, zapisana.TELEMETRIA_WIELKOSC_PAKIETOW);
        }
    }
}
