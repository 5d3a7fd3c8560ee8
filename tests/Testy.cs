using DevExpress.Xpo;
using Newtonsoft.Json.Linq;
using RalsavelUpdateData;
using Serwery;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TorsaNix;
using TorsaNix.Telemetria;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testy
{
    public class Testy
    {
        static readonly SerwerApi api = new SerwerApi(18081, "<PROD_CLIENT_ID>", "<PROD_CLIENT_SECRET>") { waznosc = 60 };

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
    
        [Fact]
        public void token_z_pamieci_do_pieciu_minut_przed_koncem()
        {
            api.waznosc = 301;
            token pierwszy = Uwierzytelnienie.pobierz_token(false);
            int wydane = api.tokeny.Count;
            Assert.True(api.tokeny.ContainsKey(pierwszy.access_token));
            Assert.Same(pierwszy, Uwierzytelnienie.pobierz_token(false));
            Assert.Equal(wydane, api.tokeny.Count);
            Thread.Sleep(1100);
            api.waznosc = 60;
            Assert.NotEqual(pierwszy.access_token, Uwierzytelnienie.pobierz_token(false).access_token);
            var blad = Assert.Throws<Exception>(() => Uwierzytelnienie.pobierz_token(true));
            Assert.StartsWith("Próba pobrania tokenu zakończyła się błędem", blad.Message);
        }

        [Fact]
        public void wysylka_pakietu()
        {
            api.pakiety.Clear();
            var lista = new List<TelemetryLog> { new TelemetryLog { ProgramCode = 7, _PackageDate = new DateTime(2026, 1, 2, 3, 4, 5), _EventDate = new DateTime(2025, 6, 7, 8, 9, 10) }, new TelemetryLog() };
            Wysylka.wyslij(lista, false);
            string pakiet = api.pakiety.Single();
            Assert.Equal(2, JArray.Parse(pakiet).Count);
            Assert.Contains("\"ProgramCode\":7,", pakiet);
            Assert.Contains("\"PackageDate\":\"2026-01-02T03:04:05\"", pakiet);
            Assert.Contains("\"EventDate\":\"2025-06-07T08:09:10\"", pakiet);
            Assert.DoesNotContain("_", pakiet);
            api.waznosc = 0;
            Assert.Throws<Exception>(() => Wysylka.wyslij(lista, false));
            api.waznosc = 60;
            Assert.Single(api.pakiety);
        }
    }
}
