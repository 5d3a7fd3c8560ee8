// Starts the stand-ins, SQL Server and the token service with the API, until killed:
// Serwery.exe <SQL port> <data file> <API port> <client id> <client secret> <file for the packages received>
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Serwery
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            new SerwerSql(int.Parse(args[0]), JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Tabela>>>(File.ReadAllText(args[1])));
            new SerwerApi(int.Parse(args[2]), args[3], args[4], args[5]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
