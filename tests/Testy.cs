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
        static readonly SerwerSql sql = new SerwerSql(14331, null);

        [Fact]
        public void harmonogram_synchronizacji()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test_konfiguracja.xml"));
            var konf = new RALSAVEL_UPDATE.RALSAVEL_KONFIGURACJA(Polaczenie.uwork);
            DateTime ostatnia = DateTime.Now.AddHours(-1);
            konf.TELEMETRIA_DATA_SYNCHR = ostatnia;
            konf.TELEMETRIA_CZESTOTLIWOSC = 2;
            konf.TELEMETRIA_WIELKOSC_PAKIETOW = 7;
            Synchronizacja.synchronizuj(false, konf);
            Assert.Equal(ostatnia, konf.TELEMETRIA_DATA_SYNCHR);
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

        [Fact]
        public void synchronizacja_wysyla_pakiety_i_czysci_tabele()
        {
            var log = new Tabela { kolumny = ("WERSJA_KOMUNIKATU nvarchar,GUID_UZYTKOWNIKA uniqueidentifier,GUID_SESJI_LOGOWANIA uniqueidentifier,DATA_ZDARZENIA datetime,"
                + "APLIKACJA_WERSJA nvarchar,PRG_KOD int,MODUL_ZRODLOWY_KOD nvarchar,MODUL_DOCELOWY_KOD nvarchar,NAZWA_FUNKCJI nvarchar,KATEGORIA_AKCJI nvarchar").Split(',') };
            Guid uzytkownik = Guid.NewGuid();
            for (int i = 0; i < 3; i++)
            {
                log.wiersze.Add(new object[] { "1.0", uzytkownik, Guid.NewGuid(), new DateTime(2026, 12, 1, 8, 0, i), "2.4", 3, "KADRY", "PLACE", "f" + i, "Zapis" });
            }
            sql.bazy = new Dictionary<string, Dictionary<string, Tabela>>
            {
                ["master"] = new Dictionary<string, Tabela> { ["WAPRODBREG"] = new Tabela { kolumny = new[] { "DBNAZWA nvarchar" }, wiersze = { new object[] { "BRAK" }, new object[] { "BEZ_TELEMETRII" }, new object[] { "FIRMA" } } } },
                ["BEZ_TELEMETRII"] = new Dictionary<string, Tabela>(),
                ["FIRMA"] = new Dictionary<string, Tabela> { ["WAPRODBSTATE"] = new Tabela { kolumny = new[] { "PRGKOD int" }, wiersze = { new object[] { 1 }, new object[] { 3 }, new object[] { 5 } } }, ["TELEMETRIA_Log"] = log }
            };
            string plik_logu = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telemetria.log");
            File.Delete(plik_logu);
            api.pakiety.Clear();
            api.waznosc = 0;
            Synchronizacja.synchronizuj(false, new RALSAVEL_UPDATE.RALSAVEL_KONFIGURACJA(Polaczenie.uwork) { TELEMETRIA_WIELKOSC_PAKIETOW = 2 });
            Assert.Equal(3, log.wiersze.Count);
            Assert.Contains("Wystąpił błąd podczas przesyłania danych telemetrii z bazy FIRMA!", File.ReadAllText(plik_logu));

            api.waznosc = 60;
            Synchronizacja.synchronizuj(false, new RALSAVEL_UPDATE.RALSAVEL_KONFIGURACJA(Polaczenie.uwork) { TELEMETRIA_WIELKOSC_PAKIETOW = 2 });
            Assert.Empty(log.wiersze);
            Assert.Equal(new[] { 2, 1 }, api.pakiety.Select(en => JArray.Parse(en).Count));
            Assert.Contains("\"GuidUser\":\"" + uzytkownik + "\",", api.pakiety[0]);
            Assert.Contains("\"EventDate\":\"2026-12-01T08:00:00\",\"AppVersion\":\"2.4\",\"ProgramCode\":3,\"ProgramCodeExternal\":\"1;5\",\"SourceModuleCode\":\"KADRY\",\"DestinationModuleCode\":\"PLACE\",\"FunctionName\":\"f0\",\"SQLVersion\":\"15.00.2000\",\"OSVersion\":\"\",\"CategoryAction\":\"Zapis\"", api.pakiety[0]);
            Assert.Contains("\"FunctionName\":\"f2\"", api.pakiety[1]);
            string wpisy = File.ReadAllText(plik_logu);
            Assert.Contains("Wysłano dane telemetryczne z bazy FIRMA.", wpisy);
            Assert.DoesNotContain("BRAK", wpisy);
            Assert.DoesNotContain("BEZ_TELEMETRII", wpisy);
        }
    }
}
