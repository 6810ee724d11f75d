/*
 * Builds a fresh PostgreSQL test database once per process and lets tests add a client row. Create
 * first connects to the postgres database, adds roles if they are missing and recreates the target
 * database. It then connects to the new database to load the structure, the code lists from XML,
 * the default users and a version row.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using EprdEditDBRepository.Models;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Builds the scratch database once per run from the installer's SQL resources, in the
    /// installer's order: roles, database, structure, code lists, default users, version.
    /// </summary>
    public static class TestDatabase
    {
        /// <summary>
        /// Create runs on the first read of Value; by default, Lazy caches an exception from Create
        /// and rethrows it on later reads.
        /// </summary>
        private static readonly Lazy<bool> Created = new Lazy<bool>(Create);

        public static void EnsureCreated()
        {
            // Mono's WCF, hosted and called in this process by ServiceTests, leaves an ambient
            // transaction on pool threads; Npgsql would enlist the next connection in it.
            System.Transactions.Transaction.Current = null;
            // Create can only return true, so a failed build shows up as an exception here.
            Assert.True(Created.Value);
        }

        /// <summary>The one client row that the licence data and the registry calls read.</summary>
        public static void EnsureMandant()
        {
            var mandant = new MandantModel();
            // A row is created only when Read returns 0, so repeated calls add no duplicate.
            if (mandant.Read() == 0)
            {
                mandant = new MandantModel { Id = "mandant-1", MandantenNr = "4711", MandantenName = "Testklinik", LizenzKey = "ohne", IkNrKh = "260000001", BsNr = 1, Standort = "01" };
                Assert.Equal(1, mandant.Create());
            }
        }

        private static string Sql(string name)
        {
            // Files are read from an SQL folder beside the test assembly, not from the working
            // directory.
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(TestDatabase).Assembly.Location), "SQL", name));
        }

        private static object Execute(NpgsqlConnection con, string sql, params object[] nameValues)
        {
            using (var cmd = new NpgsqlCommand(sql, con))
            {
                // The arguments alternate name and value, so ("fk", keyId, "code", "A") binds @fk
                // and @code; an odd count throws on nameValues[i + 1].
                for (int i = 0; i < nameValues.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                return cmd.ExecuteScalar();
            }
        }

        private static bool Create()
        {
            var settings = ConfigurationManager.AppSettings;
            string db = settings["database"];
            // The session opens on the postgres database because the target database is dropped
            // below.
            using (var con = new PostgreSQLHandler(settings["server"], settings["port"], "postgres", "postgres", settings["PostgresPwd"]).Open())
            {
                // ExecuteScalar returns null when no row matches, so the role script runs only
                // when backup_role is absent.
                if (Execute(con, "SELECT 1 FROM pg_roles WHERE rolname='backup_role'") == null)
                    Execute(con, Sql("InitialDBUsers.sql"));
                // FORCE ends other sessions on the database so that the drop can go ahead.
                Execute(con, "DROP DATABASE IF EXISTS " + db + " WITH (FORCE)");
                Execute(con, "CREATE DATABASE " + db);
            }
            using (var con = new PostgreSQLHandler(settings["server"], settings["port"], db, "postgres", settings["PostgresPwd"]).Open())
            {
                Execute(con, Sql("InitialStructure.sql"));
                XmlDocument keys = new XmlDocument();
                keys.LoadXml(Sql("InitialSchluessel.xml"));
                foreach (XmlElement key in keys.DocumentElement.SelectNodes("schluessel"))
                {
                    // The id returned here becomes fk_schluessel for each value of this key.
                    object keyId = Execute(con, "insert into schluessel (id, name) values (nextval('seqid_schluessel'), @name) returning id", "name", key.GetAttribute("name"));
                    foreach (XmlElement value in key.SelectNodes("schluessel_wert"))
                        Execute(con, "insert into schluessel_wert (id, fk_schluessel, code, bezeichnung) values (nextval('seqid_schluessel_wert'), @fk, @code, @bez)",
                            "fk", keyId, "code", value.GetAttribute("code"), "bez", value.GetAttribute("bezeichnung"));
                }
                Execute(con, Sql("DefaultUsers.sql"));
                Execute(con, "insert into dbversion(id, version) values (1, '4.0')");
            }
            return true;
        }
    }
}
