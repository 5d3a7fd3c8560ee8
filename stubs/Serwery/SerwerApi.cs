// Stand-in for the OAuth2 token service and the telemetry API, which can't be had here: one HttpListener on 127.0.0.1.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Serwery
{
    public class SerwerApi
    {
        public readonly Dictionary<string, DateTime> tokeny = new Dictionary<string, DateTime>();
        public readonly List<string> pakiety = new List<string>();
        public int waznosc = 3600;
        private readonly string basic, plik;
        private readonly HttpListener listener = new HttpListener();

        public SerwerApi(int port, string login, string haslo, string plik = null)
        {
            basic = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(login + ":" + haslo));
            this.plik = plik;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => { while (true) obsluz(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        private void obsluz(HttpListenerContext kontekst)
        {
            string tresc = new StreamReader(kontekst.Request.InputStream).ReadToEnd();
            string autoryzacja = kontekst.Request.Headers["Authorization"] ?? "";
            string odpowiedz = "";
            kontekst.Response.StatusCode = 401;
            lock (this)
            {
                if (kontekst.Request.Url.AbsolutePath == "/api/oauth2/token")
                {
                    string[] formularz = tresc.Split('&');
                    if (autoryzacja == basic && formularz.Contains("grant_type=client_credentials"))
                    {
                        string token = Guid.NewGuid().ToString("N");
                        tokeny[token] = DateTime.Now.AddSeconds(waznosc);
                        odpowiedz = JsonConvert.SerializeObject(new { access_token = token, token_type = "bearer", expires_in = waznosc, scope = Uri.UnescapeDataString(formularz.FirstOrDefault(en => en.StartsWith("scope="))?.Substring(6) ?? "") });
                        kontekst.Response.StatusCode = 200;
                    }
                }
                else if (kontekst.Request.Url.AbsolutePath == "/api/telemetry/SaveTelemetryLog" && autoryzacja.StartsWith("Bearer ") && tokeny.TryGetValue(autoryzacja.Substring(7), out DateTime koniec) && koniec > DateTime.Now)
                {
                    pakiety.Add(tresc);
                    if (plik != null)
                    {
                        File.AppendAllText(plik, tresc + Environment.NewLine);
                    }
                    kontekst.Response.StatusCode = 200;
                }
            }
            byte[] bajty = Encoding.UTF8.GetBytes(odpowiedz);
            kontekst.Response.OutputStream.Write(bajty, 0, bajty.Length);
            kontekst.Response.Close();
        }
    }
}
