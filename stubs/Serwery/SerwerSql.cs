// Stand-in for SQL Server, which can't be had here: a TDS server on 127.0.0.1 for the framework's SqlClient, unencrypted.
// It runs the statements the program sends, `select [distinct] <columns | 1> from <table> [with (nolock)]
// [where <column> = <'literal' | @parameter | object_id('name')> [and ...]]` and `truncate table <name>`, over the
// databases it was given (JSON data file or a test); sysobjects and sys.databases are views of them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Serwery
{
    public class Tabela
    {
        public string[] kolumny; // "NAZWA typ": nvarchar, int, uniqueidentifier, datetime
        public List<object[]> wiersze = new List<object[]>();
    }

    public class SerwerSql
    {
        public Dictionary<string, Dictionary<string, Tabela>> bazy;

        private static readonly Dictionary<string, byte[]> typy = new Dictionary<string, byte[]>
        {
            ["int"] = new byte[] { 0x26, 4 },
            ["uniqueidentifier"] = new byte[] { 0x24, 16 },
            ["datetime"] = new byte[] { 0x6F, 8 },
            ["nvarchar"] = new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 }
        };

        public SerwerSql(int port, Dictionary<string, Dictionary<string, Tabela>> bazy)
        {
            this.bazy = bazy;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient klient = listener.AcceptTcpClient();
                    new Thread(() => obsluz(klient)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static T znajdz<T>(Dictionary<string, T> slownik, string nazwa) => slownik.FirstOrDefault(en => string.Equals(en.Key, nazwa, StringComparison.OrdinalIgnoreCase)).Value;

        private void obsluz(TcpClient klient)
        {
            try
            {
                using (klient)
                {
                    BinaryReader strumien = new BinaryReader(klient.GetStream());
                    string baza = null;
                    bool zamknij = false;
                    while (zamknij == false)
                    {
                        var dane = new MemoryStream();
                        byte[] naglowek;
                        do
                        {
                            naglowek = strumien.ReadBytes(8);
                            byte[] czesc = strumien.ReadBytes((naglowek[2] << 8 | naglowek[3]) - 8);
                            dane.Write(czesc, 0, czesc.Length);
                        } while ((naglowek[1] & 1) == 0);
                        byte[] p = dane.ToArray();
                        var w = new BinaryWriter(new MemoryStream());
                        if (naglowek[0] == 0x12)
                        {
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
                        }
                        else if (naglowek[0] == 0x10)
                        {
                            baza = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), BitConverter.ToUInt16(p, 70) * 2);
                            if (znajdz(bazy, baza) == null)
                            {
                                blad(w, 4060, "Cannot open database \"" + baza + "\" requested by the login. The login failed.", 11);
                                zamknij = true;
                            }
                            else
                            {
                                w.Write((byte)0xE3);
                                w.Write((ushort)(3 + 2 * baza.Length));
                                w.Write((byte)1);
                                b_varchar(w, baza);
                                w.Write((byte)0);
                                w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
                                w.Write((byte)0xAD);
                                w.Write((ushort)18);
                                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                b_varchar(w, "stub");
                                w.Write(new byte[] { 15, 0, 7, 0xD0 });
                                done(w, 0, 0, 0);
                            }
                        }
                        else
                        {
                            int przesuniecie = BitConverter.ToInt32(p, 0);
                            var parametry = new Dictionary<string, string>();
                            string tekst = null;
                            if (naglowek[0] == 1)
                            {
                                tekst = Encoding.Unicode.GetString(p, przesuniecie, p.Length - przesuniecie);
                            }
                            var r = new BinaryReader(new MemoryStream(p, przesuniecie, p.Length - przesuniecie));
                            r.ReadBytes(6);
                            while (naglowek[0] == 3 && r.BaseStream.Position < r.BaseStream.Length)
                            {
                                string nazwa = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                                r.ReadBytes(9);
                                parametry[nazwa] = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16()));
                                tekst = tekst ?? parametry[nazwa];
                            }
                            lock (this)
                            {
                                Console.WriteLine(baza + ": " + tekst);
                                wykonaj(w, baza, tekst, parametry);
                            }
                        }
                        byte[] odpowiedz = ((MemoryStream)w.BaseStream).ToArray();
                        for (int i = 0, n; i < odpowiedz.Length; i += n)
                        {
                            n = Math.Min(4088, odpowiedz.Length - i);
                            strumien.BaseStream.Write(new byte[] { 4, (byte)(i + n == odpowiedz.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 }, 0, 8);
                            strumien.BaseStream.Write(odpowiedz, i, n);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void wykonaj(BinaryWriter w, string baza, string tekst, Dictionary<string, string> parametry)
        {
            try
            {
                Match m = Regex.Match(tekst, @"^\s*truncate\s+table\s+(\S+)\s*$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    tabela(baza, m.Groups[1].Value).wiersze.Clear();
                    done(w, 0, 0, 0);
                    return;
                }
                m = Regex.Match(tekst, @"^\s*select\s+(distinct\s+)?(.+?)\s+from\s+(\S+)(\s+with\s*\(nolock\))?(\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success == false)
                {
                    throw new ExternalException("Incorrect syntax.", 102);
                }
                Tabela t = tabela(baza, m.Groups[3].Value);
                string[] kolumny = m.Groups[2].Value.Split(',').Select(en => en.Trim()).ToArray();
                int[] indeksy = kolumny.Select(en => en == "1" ? -1 : indeks(t, en)).ToArray();
                var warunki = Regex.Split(m.Groups[6].Value, @"\s+and\s+", RegexOptions.IgnoreCase).Where(en => en != "").Select(en =>
                {
                    Match warunek = Regex.Match(en, @"^(\w+)\s*=\s*(.+)$");
                    return Tuple.Create(indeks(t, warunek.Groups[1].Value), wartosc(warunek.Groups[2].Value.Trim(), baza, parametry));
                }).ToList();
                var wiersze = t.wiersze.Where(wiersz => warunki.All(en => string.Equals(Convert.ToString(wiersz[en.Item1]), en.Item2, StringComparison.OrdinalIgnoreCase)))
                    .Select(wiersz => indeksy.Select(i => i < 0 ? 1 : wiersz[i]).ToArray()).ToList();
                if (m.Groups[1].Success)
                {
                    wiersze = wiersze.GroupBy(en => string.Join("\0", en)).Select(en => en.First()).ToList();
                }
                string[] typy_kolumn = indeksy.Select(i => i < 0 ? "int" : t.kolumny[i].Split(' ')[1]).ToArray();
                w.Write((byte)0x81);
                w.Write((ushort)kolumny.Length);
                for (int i = 0; i < kolumny.Length; i++)
                {
                    w.Write(0);
                    w.Write((ushort)1);
                    w.Write(typy[typy_kolumn[i]]);
                    b_varchar(w, indeksy[i] < 0 ? "" : kolumny[i]);
                }
                foreach (object[] wiersz in wiersze)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < wiersz.Length; i++)
                    {
                        byte[] b = wiersz[i] == null ? new byte[0] : typy_kolumn[i] == "int" ? BitConverter.GetBytes(Convert.ToInt32(wiersz[i]))
                            : typy_kolumn[i] == "uniqueidentifier" ? Guid.Parse(wiersz[i].ToString()).ToByteArray()
                            : typy_kolumn[i] == "datetime" ? BitConverter.GetBytes(((long)(Convert.ToDateTime(wiersz[i]).TimeOfDay.Ticks * 3 / 100000) << 32) + (Convert.ToDateTime(wiersz[i]).Date - new DateTime(1900, 1, 1)).Days)
                            : Encoding.Unicode.GetBytes(Convert.ToString(wiersz[i]));
                        if (typy_kolumn[i] == "nvarchar")
                        {
                            w.Write((ushort)(wiersz[i] == null ? 0xFFFF : b.Length));
                        }
                        else
                        {
                            w.Write((byte)b.Length);
                        }
                        w.Write(b);
                    }
                }
                done(w, 0x10, 0xC1, wiersze.Count);
            }
            catch (Exception exep)
            {
                blad(w, exep.HResult, exep.Message, 16);
            }
        }

        private Tabela tabela(string baza, string nazwa)
        {
            Dictionary<string, Tabela> tabele = znajdz(bazy, baza);
            if (nazwa.Equals("sysobjects", StringComparison.OrdinalIgnoreCase))
            {
                return new Tabela { kolumny = new[] { "id int", "name nvarchar", "type nvarchar" }, wiersze = tabele.Keys.Select((en, i) => new object[] { i + 1, en, "U" }).ToList() };
            }
            if (nazwa.Equals("sys.databases", StringComparison.OrdinalIgnoreCase))
            {
                return new Tabela { kolumny = new[] { "name nvarchar" }, wiersze = bazy.Keys.Select(en => new object[] { en }).ToList() };
            }
            return znajdz(tabele, nazwa) ?? throw new ExternalException("Invalid object name '" + nazwa + "'.", 208);
        }

        private static int indeks(Tabela t, string kolumna)
        {
            int i = Array.FindIndex(t.kolumny, en => en.Split(' ')[0].Equals(kolumna, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : throw new ExternalException("Invalid column name '" + kolumna + "'.", 207);
        }

        private string wartosc(string tekst, string baza, Dictionary<string, string> parametry)
        {
            Match m = Regex.Match(tekst, @"^object_id\('(.+)'\)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int i = znajdz(bazy, baza).Keys.ToList().FindIndex(en => en.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                return i < 0 ? null : (i + 1).ToString();
            }
            if (tekst.StartsWith("'"))
            {
                return tekst.Trim('\'');
            }
            return parametry.TryGetValue(tekst, out string wynik) ? wynik : throw new ExternalException("Must declare the scalar variable \"" + tekst + "\".", 137);
        }

        private static void b_varchar(BinaryWriter w, string tekst)
        {
            w.Write((byte)tekst.Length);
            w.Write(Encoding.Unicode.GetBytes(tekst));
        }

        private static void done(BinaryWriter w, int status, int polecenie, long wiersze)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)polecenie);
            w.Write(wiersze);
        }

        private static void blad(BinaryWriter w, int numer, string tekst, byte klasa)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * tekst.Length));
            w.Write(numer);
            w.Write((byte)1);
            w.Write(klasa);
            w.Write((ushort)tekst.Length);
            w.Write(Encoding.Unicode.GetBytes(tekst));
            w.Write((short)0);
            w.Write(0);
            done(w, 2, 0, 0);
        }
    }
}
