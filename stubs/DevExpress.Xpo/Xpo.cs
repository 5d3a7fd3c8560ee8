// Stand-in for DevExpress XPO, which no registry here serves: only the members this project calls.
// Saved and committed objects are kept as XML in the file that XpoDefault.ConnectionString names (Data Source).
using DevExpress.Data.Filtering;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace DevExpress.Data.Filtering
{
    public abstract class CriteriaOperator
    {
    }
}

namespace DevExpress.Xpo
{
    public static class XpoDefault
    {
        public static string ConnectionString;
    }

    public class XPObject
    {
        public XPObject(Session session)
        {
            Session = session;
        }

        public Session Session { get; }
        public int Oid { get; set; }

        public void Save()
        {
            Session.Save(this);
        }
    }

    public class Session
    {
        protected readonly List<XPObject> do_zapisu = new List<XPObject>();

        protected string plik => Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            (string)new DbConnectionStringBuilder { ConnectionString = XpoDefault.ConnectionString }["Data Source"]);

        protected XElement wczytaj() => File.Exists(plik) ? XElement.Load(plik) : new XElement("xpo");

        protected static IEnumerable<PropertyInfo> pola(Type typ) => typ.GetProperties().Where(p => p.CanWrite);

        public void Save(XPObject obiekt)
        {
            if (do_zapisu.Contains(obiekt) == false)
            {
                do_zapisu.Add(obiekt);
            }
        }

        public T FindObject<T>(CriteriaOperator criteria) where T : XPObject
        {
            XElement element = wczytaj().Elements().FirstOrDefault(en => (string)en.Attribute("typ") == typeof(T).FullName);
            if (element == null)
            {
                return null;
            }
            T obiekt = (T)Activator.CreateInstance(typeof(T), this);
            foreach (PropertyInfo p in pola(typeof(T)))
            {
                string wartosc = (string)element.Element(p.Name);
                p.SetValue(obiekt, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, wartosc) : Convert.ChangeType(wartosc, p.PropertyType, CultureInfo.InvariantCulture));
            }
            return obiekt;
        }
    }

    public class UnitOfWork : Session
    {
        public void CommitTransaction()
        {
            XElement dane = wczytaj();
            foreach (XPObject obiekt in do_zapisu)
            {
                if (obiekt.Oid == 0)
                {
                    obiekt.Oid = dane.Elements().Select(en => (int)en.Element("Oid")).DefaultIfEmpty().Max() + 1;
                }
                dane.Elements().Where(en => (int)en.Element("Oid") == obiekt.Oid).Remove();
                dane.Add(new XElement("obiekt", new XAttribute("typ", obiekt.GetType().FullName), pola(obiekt.GetType()).Select(p =>
                    new XElement(p.Name, p.GetValue(obiekt) is DateTime data ? data.ToString("o") : Convert.ToString(p.GetValue(obiekt), CultureInfo.InvariantCulture)))));
            }
            dane.Save(plik);
            do_zapisu.Clear();
        }
    }
}
