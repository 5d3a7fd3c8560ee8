using DevExpress.Xpo;
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace TorsaNix
{
    public static class serwerinfo
    {
        public static string wersja;
    }

    public static class Polaczenie
    {
        public static UnitOfWork uwork;

        static Polaczenie()
        {
            XpoDefault.ConnectionString = ConfigurationManager.AppSettings["xpo"];
            uwork = new UnitOfWork();
        }

        public static SqlConnection polacz_master()
        {
            SqlConnection polaczenie = polacz_baza("master");
            try
            {
                polaczenie.Open();
                serwerinfo.wersja = polaczenie.ServerVersion;
                return polaczenie;
            }
            catch (Exception exep)
            {
                throw new Exception("Błąd podczas łączenia z serwerem SQL. " + exep.Message);
            }
        }

        public static SqlConnection polacz_baza(string _baza)
        {
            SqlConnectionStringBuilder ustawienia = new SqlConnectionStringBuilder(ConfigurationManager.AppSettings["sql"]);
            ustawienia.InitialCatalog = _baza;
            return new SqlConnection(ustawienia.ConnectionString);
        }

        public static bool czy_jest_baza(string _baza)
        {
            using (SqlConnection polaczenie = polacz_master())
            {
                SqlCommand zapytanie_sql = new SqlCommand("select name from sys.databases where name = @nazwa", polaczenie);
                zapytanie_sql.Parameters.AddWithValue("@nazwa", _baza);
                using (SqlDataReader DataReader = zapytanie_sql.ExecuteReader())
                {
                    return DataReader.Read();
                }
            }
        }
    }
}
