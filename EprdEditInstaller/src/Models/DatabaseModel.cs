/*
 * Sets up an EPRD-Edit PostgreSQL database on the server named in the shared MainVM.Instance
 * parameters, then fills it, either fresh or from an older database. The public methods are steps
 * that depend on one another. CreateNewDatabase makes the empty database and CreateInitialDBUsers
 * adds server roles once. CreateNewDBStructure runs the schema script and loads the key catalog,
 * and InitNewDatabase or MigrateData fill the database. The class keeps no state: every step reads
 * address, port, database names and the postgres password from MainVM again and opens its own
 * connections through PostgreSQLHandler.
 */
using EprdEditDBRepository.Extensions;
using EprdEditDBRepository.Models;
using EprdEditInstaller.ViewModels;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;
using elrevio;

namespace EprdEditInstaller.Models
{
  /// <summary>
  /// Has no fields, so one instance can run any step in any call. A parameter changed in MainVM
  /// between two steps takes effect in the next step, which can point two steps at different
  /// databases.
  /// </summary>
  public class DatabaseModel
  {

    /// <summary>
    /// Creates the empty database named by the NewDatabaseName parameter, with UTF8 encoding and
    /// German Windows-1252 collation, then sets its comment. Any failure is traced with the name
    /// and rethrown unchanged, so the caller sees the original exception type.
    /// </summary>
    public void CreateNewDatabase()
    {
      MainVM mainVM = MainVM.Instance;

      // Server address and port come from the same parameter keys in every public step, so all
      // steps reach the same server.
      string ip = mainVM.Params["dbserver.ip"];
      string port = mainVM.Params["dbserver.port"];

      // InitNewDatabase, CreateNewDBStructure and MigrateData read this same key to find the
      // target. It has to keep its value between the calls, or later steps open a different
      // database.
      string dbName = mainVM.Params["NewDatabaseName"];

      try
      {
        // The database name is spliced into CREATE DATABASE and COMMENT ON DATABASE as a quoted
        // identifier, because PostgreSQL accepts no bind parameters for identifiers. The quotes keep
        // its case, so that later connections by the same name find it. The pattern allows only a
        // letter or underscore followed by letters, digits and underscores, so the name cannot
        // close the statement or add another. A null name becomes "" and fails the match. Any
        // later change to this pattern widens what reaches the SQL text.
        if (!Regex.IsMatch(dbName ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
          throw new ArgumentException("Ungültiger Datenbankname: " + dbName);

        // Connects with "postgres" in the place where the later steps pass the new name, because
        // the target database does not exist yet and CREATE DATABASE has to be issued from an
        // existing one.
        PostgreSQLHandler handler = new PostgreSQLHandler(ip, port, "postgres", "postgres", MainVM.Instance.PostgresPwd);
        using (NpgsqlConnection mcon = handler.Open())
        {
          //create database
          string script = "CREATE DATABASE \":db\" " +
                          "WITH OWNER = postgres " +
                          "ENCODING = 'UTF8' " +
                          "TABLESPACE = pg_default " +
                          "LC_COLLATE = 'German_Germany.1252' " +
                          "LC_CTYPE = 'German_Germany.1252' " +
                          "CONNECTION LIMIT = -1; ";
          // Every ":db" in the template becomes the checked name. For example, the name EPRD_V2
          // turns the start of the script into CREATE DATABASE "EPRD_V2" WITH OWNER = postgres.
          script = script.Replace(":db", dbName);
          using (NpgsqlCommand ncmd = new NpgsqlCommand(script, mcon))
          {
            // CREATE DATABASE runs as a command of its own, because PostgreSQL refuses it inside a
            // transaction block. Wrapping this step in a transaction, or in a batch with other
            // statements, would make it fail.
            ncmd.ExecuteNonQuery();
          }
          //create database comment
          string descr = "COMMENT ON DATABASE \":db\" IS 'EPRD-Edit Datenbank V2'";
          descr = descr.Replace(":db", dbName);
          using (NpgsqlCommand ncmd = new NpgsqlCommand(descr, mcon))
          {
            ncmd.ExecuteNonQuery();
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        string msg = "Fehler beim Erstellen der neuen Datenbank " + dbName + ".";
        // The trace line carries the name that failed; the bare throw then keeps the original
        // exception and its stack trace for the caller.
        Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", msg + "\r\n" + AppFunctions.GetExceptionText(ex)));
        throw;
      }
    }

    /// <summary>
    /// Runs the bundled InitialDBUsers.sql at most once per server. Roles belong to the whole
    /// server, so this works over the postgres database and not the new one. The role backup_role
    /// serves as the marker that the script has already run.
    /// </summary>
    public void CreateInitialDBUsers()
    {
      MainVM mainVM = MainVM.Instance;

      string ip = mainVM.Params["dbserver.ip"];
      string port = mainVM.Params["dbserver.port"];

      try
      {
        PostgreSQLHandler handler = new PostgreSQLHandler(ip, port, "postgres", "postgres", MainVM.Instance.PostgresPwd);
        using (NpgsqlConnection mcon = handler.Open())
        {
          // The inner try/finally closes the connection on the early return as well as after the
          // script has run.
          try
          {
            //check if users were already created
            using (var ncmd = new NpgsqlCommand("SELECT 1 FROM pg_roles WHERE rolname='backup_role'", mcon))
            {
              using (var nrdr = ncmd.ExecuteReader())
              {
                //user 'backup_role' exists
                if (nrdr.Read()) return;
              }
            }

            // The script is read from the application resources as one string; the relative Uri is
            // resolved against the WPF application's resources.
            var stream = Application.GetResourceStream(new Uri("Resources/SQL/InitialDBUsers.sql", UriKind.Relative)).Stream;
            string script = new StreamReader(stream).ReadToEnd();

            // The whole script goes to the server in one command, so the file may hold several
            // statements separated by semicolons.
            using (NpgsqlCommand ncmd = new NpgsqlCommand(script, mcon))
            {
              ncmd.ExecuteNonQuery();
            }
          }
          finally
          {
            // Runs on success, on the early return and when the script fails; the using block
            // around it disposes the connection afterwards.
            mcon.Close();
          }
        }
      }
      catch (Exception ex)
      {
        string msg = "Fehler beim Erstellen der Benutzer.";
        Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", msg + "\r\n" + AppFunctions.GetExceptionText(ex)));
        throw;
      }
    }

    /// <summary>
    /// Finishes a new, empty database: runs DefaultUsers.sql inside it and then writes dbversion
    /// row 1 with version "4.0". MigrateData ends with the same version insert.
    /// </summary>
    public void InitNewDatabase()
    {
      MainVM mainVM = MainVM.Instance;

      string ip = mainVM.Params["dbserver.ip"];
      string port = mainVM.Params["dbserver.port"];
      string dbName = mainVM.Params["NewDatabaseName"];

      try
      {
        // Unlike the first two steps, this connects to the new database itself, so
        // CreateNewDatabase must have run before it.
        PostgreSQLHandler handler = new PostgreSQLHandler(ip, port, dbName, "postgres", MainVM.Instance.PostgresPwd);
        using (NpgsqlConnection mcon = handler.Open())
        {
          // DefaultUsers.sql runs inside the new database, so whatever it creates belongs there
          // and not to the server-wide postgres database.
          var stream = Application.GetResourceStream(new Uri("Resources/SQL/DefaultUsers.sql", UriKind.Relative)).Stream;
          string script = new StreamReader(stream).ReadToEnd();

          using (NpgsqlCommand ncmd = new NpgsqlCommand(script, mcon))
          {
            ncmd.ExecuteNonQuery();
          }
          // The connection is closed before the version insert, which opens its own connection
          // from the same handler.
          mcon.Close();
        }
        //create initial version
        InsertInitalDBVersion(handler, "4.0");
      }
      catch (Exception ex)
      {
        string msg = $"Fehler beim Erstellen der neuen Datenbank-Struktur.";
        Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", msg + "\r\n" + AppFunctions.GetExceptionText(ex)));
        throw;
      }
    }

    /// <summary>
    /// Builds the schema of the new database from InitialStructure.sql, then fills the key tables
    /// from InitialSchluessel.xml. The keys come second because GenerateKeys inserts into
    /// schluessel and schluessel_wert and draws ids from seqid_schluessel and
    /// seqid_schluessel_wert, which have to exist by then.
    /// </summary>
    public void CreateNewDBStructure()
    {
      MainVM mainVM = MainVM.Instance;

      string ip = mainVM.Params["dbserver.ip"];
      string port = mainVM.Params["dbserver.port"];
      string dbName = mainVM.Params["NewDatabaseName"];

      try
      {
        PostgreSQLHandler handler = new PostgreSQLHandler(ip, port, dbName, "postgres", MainVM.Instance.PostgresPwd);
        using (NpgsqlConnection mcon = handler.Open())
        {
          // The structure script runs as one multi-statement command over the connection to the
          // new database.
          var stream = Application.GetResourceStream(new Uri("Resources/SQL/InitialStructure.sql", UriKind.Relative)).Stream;
          string script = new StreamReader(stream).ReadToEnd();

          using (NpgsqlCommand ncmd = new NpgsqlCommand(script, mcon))
          {
            ncmd.ExecuteNonQuery();
          }
          mcon.Close();
        }
        //insert keys
        GenerateKeys(handler);

      }
      catch (Exception ex)
      {
        string msg = $"Fehler beim Erstellen der neuen Datenbank-Struktur.";
        Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", msg + "\r\n" + AppFunctions.GetExceptionText(ex)));
        throw;
      }
    }

    /// <summary>
    /// Befehl: select nextval('&lt;sequenceName&gt;')::int;
    /// </summary>
    /// <param name="sequenceName">Name der Sequenz</param>
    /// <param name="con">gültiger NpgsqlConnection</param>
    /// <returns>nächster Wert</returns>
    private int GetNextValForSequence(string sequenceName, NpgsqlConnection con)
    {
      // The ::int cast makes the scalar a boxed Int32, so the unboxing cast below works. Without
      // the cast, nextval yields a bigint, which arrives as Int64, and (int) would throw
      // InvalidCastException.
      using (NpgsqlCommand ncmd = new NpgsqlCommand("select nextval('" + sequenceName + "')::int;", con))
      {
        return (int)ncmd.ExecuteScalar();
      }
    }

    /// <summary>
    /// Inserts one key header. The id comes in from the caller, who drew it from seqid_schluessel
    /// and reuses it as fk_schluessel for the key's values.
    /// </summary>
    private void WriteKey(int id, string name, NpgsqlConnection con)
    {
      using (NpgsqlCommand ncmd = new NpgsqlCommand("insert into schluessel (id, name) values (@id, @name);", con))
      {
        // Both values are bound as parameters, so a key name from the XML goes into the row as it
        // is, quotes included.
        ncmd.Parameters.AddWithValue("id", id);
        ncmd.Parameters.AddWithValue("name", name);
        ncmd.ExecuteNonQuery();
      }

    }
    /// <summary>
    /// Inserts one value of a key. fkSchluessel is the id that WriteKey just used for the parent
    /// row, which ties the value to its key.
    /// </summary>
    private void WriteKeyCode(int id, int fkSchluessel, string code, string bezeichnung, NpgsqlConnection con)
    {
      using (NpgsqlCommand ncmd = new NpgsqlCommand("insert into schluessel_wert (id, fk_schluessel, code, bezeichnung) values (@id, @fk_schluessel, @code, @bezeichnung);", con))
      {
        ncmd.Parameters.AddWithValue("id", id);
        ncmd.Parameters.AddWithValue("fk_schluessel", fkSchluessel);
        ncmd.Parameters.AddWithValue("code", code);
        ncmd.Parameters.AddWithValue("bezeichnung", bezeichnung);
        ncmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Loads the key catalog from the embedded XML and writes it in document order: one schluessel
    /// row per schluessel element, then one schluessel_wert row per child. Ids come from the two
    /// sequences one nextval at a time. For example, if the first key draws 1 and its three values
    /// draw 1, 2 and 3, those rows all carry fk_schluessel 1.
    /// </summary>
    private void GenerateKeys(PostgreSQLHandler handlerNew)
    {
      try
      {
        var stream = Application.GetResourceStream(new Uri("Resources/SQL/InitialSchluessel.xml", UriKind.Relative)).Stream;
        string xmldoc = new StreamReader(stream).ReadToEnd();

        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xmldoc);
        // Only direct children of the root element named schluessel are taken, so elements
        // elsewhere in the tree are ignored. A root with no such children writes nothing.
        var schlNodes = doc.DocumentElement.SelectNodes("schluessel");

        // No transaction is opened, so each insert commits on its own. If the XML fails partway,
        // for example on a missing attribute, the rows written before it stay in the tables.
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          foreach (XmlNode schluesselNode in schlNodes)
          {
            // A schluessel element without a name attribute makes Attributes["name"] null, so
            // reading .Value throws. The catch below wraps that error like any other.
            string keynName = schluesselNode.Attributes["name"].Value;
            // The header id is drawn before its values, because every value row needs it as its
            // foreign key.
            int nextKeyId = GetNextValForSequence("seqid_schluessel", mcon);
            WriteKey(nextKeyId, keynName, mcon);

            // The path is relative to this key element, so each key gets only its own
            // schluessel_wert children.
            var codeNodes = schluesselNode.SelectNodes("schluessel_wert");
            foreach (XmlNode codeNode in codeNodes)
            {
              // One nextval per value, so ids from seqid_schluessel_wert run on across keys rather
              // than restarting for each key.
              int nextKeyCodeId = GetNextValForSequence("seqid_schluessel_wert", mcon);

              // Both attributes are required; a missing code or bezeichnung throws just as a
              // missing name does.
              string code = codeNode.Attributes["code"].Value;
              string bezeichnung = codeNode.Attributes["bezeichnung"].Value;

              WriteKeyCode(nextKeyCodeId, nextKeyId, code, bezeichnung, mcon);
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        // All errors leave as one exception with a fixed message and the cause as InnerException;
        // CreateNewDBStructure then traces and rethrows it.
        throw new Exception("Fehler beim Anlegen der Schlüssel.", ex);
      }
    }

    /// <summary>
    /// Copies all client rows from the old mandant table unchanged, NULL texts included. A NULL
    /// bsnr becomes 0, because the model holds it as an int. The source rows are read
    /// completely first and written afterwards over a second connection, so two connections are
    /// never open at the same time.
    /// </summary>
    private void MigrateMandant(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<MandantModel> list = new List<MandantModel>();

        // Read phase: the whole mandant table lands in the list before anything is written, so the
        // new side sees a complete snapshot.
        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select * from mandant;", mcon))
          {
            NpgsqlDataReader rdr = ncmd.ExecuteReader();
            while (rdr.Read())
            {
              MandantModel m = new MandantModel()
              {
                Id = rdr.GetStringValue("id"),
                MandantenNr = rdr.GetStringValue("mandantennr"),
                MandantenName = rdr.GetStringValue("mandantenname"),
                LizenzKey = rdr.GetStringValue("lizenzkey"),
                IkNrKh = rdr.GetStringValue("iknrkh"),
                BsNr = rdr.GetNullableIntValue("bsnr") ?? 0,
                Standort = rdr.GetStringValue("standort")
              };
              list.Add(m);
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into mandant(id, mandantennr, mandantenname, lizenzkey, iknrkh, bsnr, standort) values (@id, @mandantennr, @mandantenname, @lizenzkey, @iknrkh, @bsnr, @standort)", mcon))
          {
            foreach (MandantModel m in list)
            {
              // The command is built once and reused for every row. Without Clear, each pass would
              // add a second set of parameters with the same names.
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithNullableValue("mandantennr", m.MandantenNr);
              ncmd.Parameters.AddWithNullableValue("mandantenname", m.MandantenName);
              ncmd.Parameters.AddWithNullableValue("lizenzkey", m.LizenzKey);
              ncmd.Parameters.AddWithNullableValue("iknrkh", m.IkNrKh);
              // bsnr goes through AddWithValue because after the ?? 0 it is always a number.
              ncmd.Parameters.AddWithValue("bsnr", m.BsNr);
              ncmd.Parameters.AddWithNullableValue("standort", m.Standort);
              ncmd.ExecuteNonQuery();
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der Mandanten-Daten.", ex);
      }
    }

    /// <summary>
    /// Copies users from the old erfasser table. The old table stores one type per user in
    /// erfassertyp, while the new schema keeps roles in erfasser_rolle, so each user gets exactly
    /// one role row with that type as its code. Every migrated user starts with gesperrt 0.
    /// </summary>
    private void MigrateErfasser(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<ErfasserModel> list = new List<ErfasserModel>();

        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select * from erfasser;", mcon))
          {
            NpgsqlDataReader rdr = ncmd.ExecuteReader();
            while (rdr.Read())
            {
              ErfasserModel m = new ErfasserModel()
              {
                Id = rdr.GetStringValue("id"),
                Name = rdr.GetStringValue("name"),
                Benutzer = rdr.GetStringValue("benutzer"),
                Passwort = rdr.GetStringValue("passwort"),
                Gesperrt = 0
              };
              // Bezeichnung stays empty because only the code is written to erfasser_rolle below.
              m.Rollen.Add(new RolleModel(){Code = rdr.GetStringValue("erfassertyp"), Bezeichnung = ""});
              list.Add(m);
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into erfasser(id, name, benutzer, passwort, gesperrt) values (@id, @name, @benutzer, @passwort, @gesperrt)", mcon))
          {
            foreach (ErfasserModel m in list)
            {
              // The five values are bound fresh for every row, so the shared command carries
              // exactly one set of parameters at a time.
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithValue("name", m.Name);
              ncmd.Parameters.AddWithValue("benutzer", m.Benutzer);
              ncmd.Parameters.AddWithValue("passwort", m.Passwort);
              ncmd.Parameters.AddWithValue("gesperrt", m.Gesperrt);
              ncmd.ExecuteNonQuery();

              // The role row is inserted right after its user on the same connection, so
              // fk_erfasser names a user who is already in the table. A new command is built for
              // each user.
              using (var ncmdR = new NpgsqlCommand("insert into erfasser_rolle(id, fk_erfasser, erfasser_rolle_code) values (@id, @fk_erfasser, @erfasser_rolle_code)", mcon))
              {
                ncmdR.Parameters.Clear();
                // The old data has no role ids, so each role row gets a new GUID string as its id.
                ncmdR.Parameters.AddWithValue("id", Guid.NewGuid().ToString());
                ncmdR.Parameters.AddWithValue("fk_erfasser", m.Id);
                // Rollen[0] is the single role added while reading this user.
                ncmdR.Parameters.AddWithValue("erfasser_rolle_code", m.Rollen[0].Code);
                ncmdR.ExecuteNonQuery();
              }
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der Erfasser-Daten.", ex);
      }
    }

    /// <summary>
    /// Copies operateur one to one: the id, plus title, first name and last name, which go through
    /// AddWithNullableValue.
    /// </summary>
    private void MigrateOperateure(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<OperateurModel> list = new List<OperateurModel>();

        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select * from operateur;", mcon))
          {
            NpgsqlDataReader rdr = ncmd.ExecuteReader();
            while (rdr.Read())
            {
              OperateurModel m = new OperateurModel()
              {
                Id = rdr.GetStringValue("id"),
                Titel = rdr.GetStringValue("titel"),
                Vorname = rdr.GetStringValue("vorname"),
                Nachname = rdr.GetStringValue("nachname")
              };
              list.Add(m);
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into operateur(id, titel, vorname, nachname) values (@id, @titel, @vorname, @nachname)", mcon))
          {
            foreach (OperateurModel m in list)
            {
              // Clear keeps the reused insert command to the four parameters of the current row.
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithNullableValue("titel", m.Titel);
              ncmd.Parameters.AddWithNullableValue("vorname", m.Vorname);
              ncmd.Parameters.AddWithNullableValue("nachname", m.Nachname);
              ncmd.ExecuteNonQuery();
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der Operateur-Daten.", ex);
      }
    }

    /// <summary>
    /// Copies articles together with their idents. The old side is read in two passes over one
    /// connection: first all artikel rows, then each article's artikelident rows by fk_artikel. On
    /// the new side each article is inserted before its idents.
    /// </summary>
    private void MigrateArtikel(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<ArtikelModel> list = new List<ArtikelModel>();

        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select * from artikel;", mcon))
          {
            // The reader is disposed before the ident query runs, because an Npgsql connection
            // allows only one open reader at a time. The second command on mcon would fail
            // otherwise.
            using (NpgsqlDataReader rdr = ncmd.ExecuteReader())
            {
              while (rdr.Read())
              {
                ArtikelModel m = new ArtikelModel()
                {
                  Id = rdr.GetStringValue("id"),
                  ArtikelTyp_Code = rdr.GetStringValue("arttyp"),
                  Hersteller_Code = rdr.GetStringValue("hersteller"),
                  Bezeichnung = rdr.GetStringValue("bezeichnung").Replace("(_H_)", "").Replace("(_K_)", "")
                };
                list.Add(m);
              }
            }
          }
          // One parameterized query serves every article; Clear before each AddWithValue keeps a
          // single fk_artikel parameter on it.
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select * from artikelident where fk_artikel = @fk_artikel;", mcon))
          {
            foreach (ArtikelModel m in list)
            {
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("fk_artikel", m.Id);
              using (NpgsqlDataReader rdr = ncmd.ExecuteReader())
              {
                while (rdr.Read())
                {
                  // FkArtikel is taken from the article in memory, not from the ident row, so it
                  // matches the id that is written to the new artikel table.
                  ArtikelIdentModel mi = new ArtikelIdentModel()
                  {
                    FkArtikel = m.Id,
                    IsPrim = rdr.GetIntValue("is_prim"),
                    Ident = rdr.GetStringValue("ident")
                  };
                  m.Idents.Add(mi);
                }
              }
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into artikel(id, arttyp_code, hersteller_code, bezeichnung) values (@id, @arttyp_code, @hersteller_code, @bezeichnung)", mcon))
          {
            foreach (ArtikelModel m in list)
            {
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithValue("arttyp_code", m.ArtikelTyp_Code);
              ncmd.Parameters.AddWithValue("hersteller_code", m.Hersteller_Code);
              ncmd.Parameters.AddWithValue("bezeichnung", m.Bezeichnung);
              ncmd.ExecuteNonQuery();

              // No id is written for artikel_ident rows. That table is among those whose sequence
              // UpdateSequences resets after the copy.
              using (var ncmdI = new NpgsqlCommand("insert into artikel_ident(fk_artikel, is_prim, ident) values (@fk_artikel, @is_prim, @ident)", mcon))
              {
                foreach (ArtikelIdentModel mi in m.Idents)
                {
                  // Clear before each ident, because one command per article serves all of that
                  // article's idents.
                  ncmdI.Parameters.Clear();
                  ncmdI.Parameters.AddWithValue("fk_artikel", mi.FkArtikel);
                  ncmdI.Parameters.AddWithValue("is_prim", mi.IsPrim);
                  ncmdI.Parameters.AddWithValue("ident", mi.Ident);
                  ncmdI.ExecuteNonQuery();
                }
              }
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der Artikel-Daten.", ex);
      }
    }

    /// <summary>
    /// Copies implant_history into eprd_gelenkstatus, renaming columns: geschlecht, gelenk and
    /// seite become the *_code columns, and agreement_data_request becomes ew_flag. The ids are
    /// integers written explicitly, which is why eprd_gelenkstatus is in the list of
    /// UpdateSequences.
    /// </summary>
    private void MigrateGelenkstatus(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<GelenkstatusModel> list = new List<GelenkstatusModel>();

        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          // id is cast to int in the query so that GetIntValue can read it and it can go into the
          // integer id of the new table.
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select id::int as id,* from implant_history;", mcon))
          {
            NpgsqlDataReader rdr = ncmd.ExecuteReader();
            while (rdr.Read())
            {
              GelenkstatusModel m = new GelenkstatusModel()
              {
                Id = rdr.GetIntValue("id"),
                FkErfasser = rdr.GetStringValue("fk_erfasser"),

                ErstelltAm = rdr.GetDateTimeValue("erstelltam"),
                GeaendertAm = rdr.GetNullableDateTimeValue("geaendertam"),
                AbrufAm = rdr.GetNullableDateTimeValue("erstelltam"),

                NamePat = rdr.GetStringValue("namepat"),
                VNrPat = rdr.GetStringValue("vnrpat"),
                KKPat = rdr.GetStringValue("kkpat"),
                GebDatumPat = rdr.GetDateTimeValue("gebdatumpat"),

                Geschlecht_Code = rdr.GetStringValue("geschlecht"),
                Gelenk_Code = rdr.GetStringValue("gelenk"),
                Seite_Code = rdr.GetStringValue("seite"),
                EwFlag = rdr.GetIntValue("agreement_data_request"),
                Status = rdr.GetIntValue("status")
              };
              list.Add(m);
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into eprd_gelenkstatus(id, fk_erfasser, erstelltam, geaendertam, abrufam, namepat, vnrpat, kkpat, gebdatumpat, geschlecht_code, gelenk_code, seite_code, ew_flag, status) values (@id, @fk_erfasser, @erstelltam, @geaendertam, @abrufam, @namepat, @vnrpat, @kkpat, @gebdatumpat, @geschlecht_code, @gelenk_code, @seite_code, @ew_flag, @status)", mcon))
          {
            foreach (GelenkstatusModel m in list)
            {
              // Clear keeps one set of fourteen parameters on the reused command.
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithValue("fk_erfasser", m.FkErfasser);
              ncmd.Parameters.AddWithValue("erstelltam", m.ErstelltAm);
              ncmd.Parameters.AddWithNullableValue("geaendertam", m.GeaendertAm);
              ncmd.Parameters.AddWithNullableValue("abrufam", m.AbrufAm);
              ncmd.Parameters.AddWithValue("namepat", m.NamePat);
              ncmd.Parameters.AddWithValue("vnrpat", m.VNrPat);
              ncmd.Parameters.AddWithValue("kkpat", m.KKPat);
              ncmd.Parameters.AddWithNullableValue("gebdatumpat", m.GebDatumPat);
              ncmd.Parameters.AddWithValue("geschlecht_code", m.Geschlecht_Code);
              ncmd.Parameters.AddWithValue("gelenk_code", m.Gelenk_Code);
              ncmd.Parameters.AddWithValue("seite_code", m.Seite_Code);
              ncmd.Parameters.AddWithValue("ew_flag", m.EwFlag);
              ncmd.Parameters.AddWithValue("status", m.Status);
              ncmd.ExecuteNonQuery();
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der Gelenkstatus-Daten.", ex);
      }
    }

    /// <summary>
    /// Copies widerrufer into eprd_widerruf. Unlike implant_history, this old table holds the birth
    /// date as text, so it is parsed with the pattern dd.MM.yyyy: "07.02.1950" reads as 7 February
    /// 1950. The four ew* flags and status are copied as integers.
    /// </summary>
    private void MigrateWiderrufe(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<WiderrufModel> list = new List<WiderrufModel>();

        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select * from widerrufer;", mcon))
          {
            NpgsqlDataReader rdr = ncmd.ExecuteReader();
            while (rdr.Read())
            {
              WiderrufModel m = new WiderrufModel()
              {
                Id = rdr.GetStringValue("id"),
                FkErfasser = rdr.GetStringValue("fk_erfasser"),
                ErstelltAm =  rdr.GetDateTimeValue("erstelltam"),
                FreigegebenAm = rdr.GetNullableDateTimeValue("freigegeben_am"),
                GesendetAm = rdr.GetNullableDateTimeValue("freigegeben_am"),
                VNrPat = rdr.GetStringValue("vnrpat"),
                KKPat = rdr.GetStringValue("kkpat"),
                GebDatumPat = StrFunctions.GetDateTimeFromString(rdr.GetStringValue("gebdatumpat"), "dd.MM.yyyy"),
                Geschlecht_Code = rdr.GetStringValue("geschlecht"),
                EwReg = rdr.GetIntValue("ewreg"),
                EwFrueh = rdr.GetIntValue("ewfrueh"),
                EwSpei = rdr.GetIntValue("ewspei"),
                EwKhAw = rdr.GetIntValue("ewkhaw"),
                Status = rdr.GetIntValue("status")
              };
              list.Add(m);
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into eprd_widerruf(id, fk_erfasser, erstelltam, freigegebenam, gesendetam, vnrpat, kkpat, gebdatumpat, geschlecht_code, ewreg, ewfrueh, ewspei, ewkhaw, status) values (@id, @fk_erfasser, @erstelltam, @freigegebenam, @gesendetam, @vnrpat, @kkpat, @gebdatumpat, @geschlecht_code, @ewreg, @ewfrueh, @ewspei, @ewkhaw, @status)", mcon))
          {
            foreach (WiderrufModel m in list)
            {
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithValue("fk_erfasser", m.FkErfasser);
              ncmd.Parameters.AddWithValue("erstelltam", m.ErstelltAm);
              // Parameters are matched by name, so binding gesendetam before freigegebenam,
              // against the order of the column list, changes nothing.
              ncmd.Parameters.AddWithNullableValue("gesendetam", m.GesendetAm);
              ncmd.Parameters.AddWithNullableValue("freigegebenam", m.FreigegebenAm);
              ncmd.Parameters.AddWithValue("vnrpat", m.VNrPat);
              ncmd.Parameters.AddWithValue("kkpat", m.KKPat);
              ncmd.Parameters.AddWithValue("gebdatumpat", m.GebDatumPat);
              ncmd.Parameters.AddWithValue("geschlecht_code", m.Geschlecht_Code);
              ncmd.Parameters.AddWithValue("ewreg", m.EwReg);
              ncmd.Parameters.AddWithValue("ewfrueh", m.EwFrueh);
              ncmd.Parameters.AddWithValue("ewspei", m.EwSpei);
              ncmd.Parameters.AddWithValue("ewkhaw", m.EwKhAw);
              ncmd.Parameters.AddWithValue("status", m.Status);
              ncmd.ExecuteNonQuery();
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der Widerruf-Daten.", ex);
      }
    }

    /// <summary>
    /// Copies self_disclosure into eprd_selbstauskunft, with ids cast to int as in
    /// MigrateGelenkstatus; auftragsnummer is copied unchanged and geschlecht becomes
    /// geschlecht_code. The explicit integer ids are why eprd_selbstauskunft is among the sequences
    /// that UpdateSequences moves.
    /// </summary>
    private void MigrateSelbstauskuenfte(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<SelbstauskunftModel> list = new List<SelbstauskunftModel>();

        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          // The cast makes the id an Int32, so GetIntValue can read it and the explicit integer id
          // goes into the new table.
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select id::int as id, * from self_disclosure;", mcon))
          {
            NpgsqlDataReader rdr = ncmd.ExecuteReader();
            while (rdr.Read())
            {
              SelbstauskunftModel m = new SelbstauskunftModel()
              {
                Id = rdr.GetIntValue("id"),
                FkErfasser = rdr.GetStringValue("fk_erfasser"),
                
                ErstelltAm = rdr.GetDateTimeValue("erstelltam"),
                GeaendertAm = rdr.GetNullableDateTimeValue("geaendertam"),
                GesendetAm = rdr.GetNullableDateTimeValue("erstelltam"),

                NamePat = rdr.GetStringValue("namepat"),
                VNrPat = rdr.GetStringValue("vnrpat"),
                GebDatumPat = rdr.GetDateTimeValue("gebdatumpat"),
                AuftragsNummer = rdr.GetStringValue("auftragsnummer"),
                Geschlecht_Code = rdr.GetStringValue("geschlecht"),

                Status = rdr.GetIntValue("status")
              };
              list.Add(m);
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into eprd_selbstauskunft(id, fk_erfasser, erstelltam, geaendertam, gesendetam, namepat, vnrpat, gebdatumpat, auftragsnummer, geschlecht_code, status) values (@id, @fk_erfasser, @erstelltam, @geaendertam, @gesendetam, @namepat, @vnrpat, @gebdatumpat, @auftragsnummer, @geschlecht_code, @status)", mcon))
          {
            foreach (SelbstauskunftModel m in list)
            {
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithValue("fk_erfasser", m.FkErfasser);
              ncmd.Parameters.AddWithValue("erstelltam", m.ErstelltAm);
              ncmd.Parameters.AddWithNullableValue("geaendertam", m.GeaendertAm);
              ncmd.Parameters.AddWithNullableValue("gesendetam", m.GesendetAm);
              ncmd.Parameters.AddWithValue("namepat", m.NamePat);
              ncmd.Parameters.AddWithValue("vnrpat", m.VNrPat);
              ncmd.Parameters.AddWithNullableValue("gebdatumpat", m.GebDatumPat);
              ncmd.Parameters.AddWithValue("auftragsnummer", m.AuftragsNummer);
              ncmd.Parameters.AddWithValue("geschlecht_code", m.Geschlecht_Code);
              ncmd.Parameters.AddWithValue("status", m.Status);
              ncmd.ExecuteNonQuery();
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der Selbstauskunft-Daten.", ex);
      }
    }

    /// <summary>
    /// Copies fall into eprd_fall, 31 columns per row. The admission date and birth date are held
    /// as dd.MM.yyyy text in the old table and parsed into dates. Most other columns keep their
    /// values, several of them nullable integers, and active_flag is inverted.
    /// </summary>
    private void MigrateFaelle(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<FallModel> list = new List<FallModel>();

        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select * from fall;", mcon))
          {
            using (NpgsqlDataReader rdr = ncmd.ExecuteReader())
            {
              while (rdr.Read())
              {
                FallModel m = new FallModel()
                {
                  Id = rdr.GetStringValue("id"),
                  FkErfasser = rdr.GetStringValue("fk_erfasser"),

                  ErstelltAm = rdr.GetDateTimeValue("erstelltam"),
                  GeaendertAm = rdr.GetNullableDateTimeValue("geaendertam"),
                  FreigegebenAm = rdr.GetNullableDateTimeValue("freigegeben_am"),
                  GesendetAm = rdr.GetNullableDateTimeValue("erstelltam"),

                  Status = rdr.GetIntValue("status"),

                  SatzId = rdr.GetStringValue("satzid"),
                  Version = rdr.GetIntValue("version"),
                  AufnDatum = StrFunctions.GetDateTimeFromString(rdr.GetStringValue("aufndatum"), "dd.MM.yyyy"),
                  KhIntKennz = rdr.GetStringValue("khintkennz"),
                  KKPat = rdr.GetStringValue("kkpat"),
                  VNrPat = rdr.GetStringValue("vnrpat"),
                  GebDatumPat = StrFunctions.GetDateTimeFromString(rdr.GetStringValue("gebdatumpat"), "dd.MM.yyyy"),
                  Geschlecht_Code = rdr.GetStringValue("geschlecht"),
                  EwReg = rdr.GetIntValue("ewreg"),
                  EwSpei = rdr.GetIntValue("ewspei"),
                  EwFrueh = rdr.GetIntValue("ewfrueh"),
                 EwKhAw = rdr.GetNullableIntValue("ewkhaw"),
                 Info = rdr.GetStringValue("info"),
                  Titel = rdr.GetStringValue("titel"),
                  Vorname = rdr.GetStringValue("vorname"),
                  Nachname = rdr.GetStringValue("nachname"),
                  Strasse = rdr.GetStringValue("strasse"),
                  PLZ = rdr.GetStringValue("plz"),
                  Ort = rdr.GetStringValue("ort"),

                  Valide = rdr.GetNullableIntValue("valide"),
                  Active_Flag = rdr.GetNullableIntValue("active_flag"),
                  Uebertragen = rdr.GetNullableIntValue("uebertragen"),
                  KoerperGroesse = rdr.GetNullableIntValue("koerpergroesse"),
                  KoerperGewicht = rdr.GetNullableIntValue("koerpergewicht")
                };
                list.Add(m);
              }
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into eprd_fall(id, fk_erfasser, erstelltam, geaendertam, freigegebenam, gesendetam, status, satzid, version, aufndatum, khintkennz, kkpat, vnrpat, gebdatumpat, geschlecht_code, ewreg, ewfrueh, ewspei, ewkhaw, info, titel, vorname, nachname, strasse, plz, ort, valide, active_flag, uebertragen, koerpergroesse, koerpergewicht) values (@id, @fk_erfasser, @erstelltam, @geaendertam, @freigegebenam, @gesendetam, @status, @satzid, @version, @aufndatum, @khintkennz, @kkpat, @vnrpat, @gebdatumpat, @geschlecht_code, @ewreg, @ewfrueh, @ewspei, @ewkhaw, @info, @titel, @vorname, @nachname, @strasse, @plz, @ort, @valide, @active_flag, @uebertragen, @koerpergroesse, @koerpergewicht)", mcon))
          {
            foreach (FallModel m in list)
            {
              // Clear empties the reused command before the 31 parameters of this row are added
              // again.
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithValue("fk_erfasser", m.FkErfasser);
              ncmd.Parameters.AddWithValue("erstelltam", m.ErstelltAm);
              ncmd.Parameters.AddWithNullableValue("geaendertam", m.GeaendertAm);
              ncmd.Parameters.AddWithNullableValue("freigegebenam", m.FreigegebenAm);
              ncmd.Parameters.AddWithNullableValue("gesendetam", m.GesendetAm);
              ncmd.Parameters.AddWithValue("status", m.Status);
              ncmd.Parameters.AddWithNullableValue("satzid", m.SatzId);
              ncmd.Parameters.AddWithValue("version", m.Version);
              ncmd.Parameters.AddWithValue("aufndatum", m.AufnDatum);
              ncmd.Parameters.AddWithValue("khintkennz", m.KhIntKennz);
              ncmd.Parameters.AddWithValue("kkpat", m.KKPat);
              ncmd.Parameters.AddWithValue("vnrpat", m.VNrPat);
              ncmd.Parameters.AddWithValue("gebdatumpat", m.GebDatumPat);
              ncmd.Parameters.AddWithValue("geschlecht_code", m.Geschlecht_Code);
              ncmd.Parameters.AddWithValue("ewreg", m.EwReg);
              ncmd.Parameters.AddWithValue("ewfrueh", m.EwFrueh);
              ncmd.Parameters.AddWithValue("ewspei", m.EwSpei);
              ncmd.Parameters.AddWithNullableValue("ewkhaw", m.EwKhAw);
              ncmd.Parameters.AddWithValue("info", m.Info);
              ncmd.Parameters.AddWithNullableValue("titel", m.Titel);
              ncmd.Parameters.AddWithNullableValue("vorname", m.Vorname);
              ncmd.Parameters.AddWithNullableValue("nachname", m.Nachname);
              ncmd.Parameters.AddWithNullableValue("strasse", m.Strasse);
              ncmd.Parameters.AddWithNullableValue("plz", m.PLZ);
              ncmd.Parameters.AddWithNullableValue("ort", m.Ort);
              ncmd.Parameters.AddWithNullableValue("valide", m.Valide);
              // An old 0 becomes 1, and any other value becomes 0. For example, a null Active_Flag
              // makes null == 0 false, which writes 0; an old 1 also writes 0.
              ncmd.Parameters.AddWithValue("active_flag", m.Active_Flag == 0 ? 1 : 0);
              ncmd.Parameters.AddWithNullableValue("uebertragen", m.Uebertragen);
              ncmd.Parameters.AddWithNullableValue("koerpergroesse", m.KoerperGroesse);
              ncmd.Parameters.AddWithNullableValue("koerpergewicht", m.KoerperGewicht);
              ncmd.ExecuteNonQuery();
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der Fall-Daten.", ex);
      }
    }

    /// <summary>
    /// Copies operation into eprd_operation, renaming fk_fall to fk_eprd_fall, and rewrites the
    /// vorop and wechselgrund codes with a letter for the joint. MigrateData runs it after
    /// MigrateFaelle, so the fall rows it points to are already in place.
    /// </summary>
    private void MigrateOperationen(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<OperationModel> list = new List<OperationModel>();

        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select * from operation;", mcon))
          {
            NpgsqlDataReader rdr = ncmd.ExecuteReader();
            while (rdr.Read())
            {
              OperationModel m = new OperationModel()
              {
                Id = rdr.GetStringValue("id"),
                FkEprdFall = rdr.GetStringValue("fk_fall"),

                OPNummer = rdr.GetIntValue("opnummer"),
                OPDatum = rdr.GetDateTimeValue("opdatum"),
                Gelenk_Code = rdr.GetStringValue("gelenk"),
                Seite_Code = rdr.GetStringValue("seite"),
                ArtEingriff_Code = rdr.GetStringValue("arteingriff"),
                VorOP_Code = rdr.GetStringValue("vorop"),
                Wechselgrund_Code = rdr.GetStringValue("wechselgrund"),
                Freitext = rdr.GetStringValue("freitext"),
                ZweiZeitWechsel = rdr.GetNullableIntValue("zweizeit_wechsel"),
                ArztTitel = rdr.GetStringValue("arzt_titel"),
                ArztVorname = rdr.GetStringValue("arzt_vorname"),
                ArztNachname = rdr.GetStringValue("arzt_nachname")
              };
              list.Add(m);
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into eprd_operation(id, fk_eprd_fall, opnummer, opdatum, gelenk_code, seite_code, arteingriff_code, vorop_code, wechselgrund_code, freitext, zweizeit_wechsel, arzt_titel, arzt_vorname, arzt_nachname) values (@id, @fk_eprd_fall, @opnummer, @opdatum, @gelenk_code, @seite_code, @arteingriff_code, @vorop_code, @wechselgrund_code, @freitext, @zweizeit_wechsel, @arzt_titel, @arzt_vorname, @arzt_nachname)", mcon))
          {
            foreach (OperationModel m in list)
            {
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithValue("fk_eprd_fall", m.FkEprdFall);
              ncmd.Parameters.AddWithValue("opnummer", m.OPNummer);
              ncmd.Parameters.AddWithValue("opdatum", m.OPDatum);
              ncmd.Parameters.AddWithValue("gelenk_code", m.Gelenk_Code);
              ncmd.Parameters.AddWithValue("seite_code", m.Seite_Code);
              ncmd.Parameters.AddWithValue("arteingriff_code", m.ArtEingriff_Code);

              // The prefix comes from the joint code: 1 gives H, 2 gives K and 3 gives T. Any
              // other value, null included, matches no case and leaves the prefix empty, so the
              // code passes unchanged.
              string prefix = "";
              switch (m.Gelenk_Code)
              {
                case "1":
                  prefix = "H";
                  break;
                case "2":
                  prefix = "K";
                  break;
                case "3":
                  prefix = "T";
                  break;
              }

              // Null or empty codes stay as they are rather than becoming a bare prefix. For
              // example, joint "2" with vorop "05" writes "K05", while a null vorop stays null.
              string vorOp = string.IsNullOrEmpty(m.VorOP_Code) ? m.VorOP_Code : prefix + m.VorOP_Code;
              ncmd.Parameters.AddWithNullableValue("vorop_code", vorOp);
              // wechselgrund gets the same prefix as vorop, for example joint "1" with "12" gives
              // "H12".
              string wechselgrund = string.IsNullOrEmpty(m.Wechselgrund_Code) ? m.Wechselgrund_Code : prefix + m.Wechselgrund_Code;
              ncmd.Parameters.AddWithNullableValue("wechselgrund_code", wechselgrund);
              ncmd.Parameters.AddWithNullableValue("freitext", m.Freitext);
              ncmd.Parameters.AddWithNullableValue("zweizeit_wechsel", m.ZweiZeitWechsel);
              ncmd.Parameters.AddWithNullableValue("arzt_titel", m.ArztTitel);
              ncmd.Parameters.AddWithNullableValue("arzt_vorname", m.ArztVorname);
              ncmd.Parameters.AddWithNullableValue("arzt_nachname", m.ArztNachname);
              ncmd.ExecuteNonQuery();
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der Operation-Daten.", ex);
      }
    }

    /// <summary>
    /// Copies op_artikel into eprd_op_artikel, renaming fk_operation to fk_eprd_operation. It runs
    /// after MigrateOperationen, so the operations it points to are written first. menge is read as
    /// a decimal, and charge and seriennr go through AddWithNullableValue.
    /// </summary>
    private void MigrateOpArtikel(PostgreSQLHandler handlerOld, PostgreSQLHandler handlerNew)
    {
      try
      {
        List<OPArtikelModel> list = new List<OPArtikelModel>();

        using (NpgsqlConnection mcon = handlerOld.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("select * from op_artikel;", mcon))
          {
            NpgsqlDataReader rdr = ncmd.ExecuteReader();
            while (rdr.Read())
            {
              OPArtikelModel m = new OPArtikelModel()
              {
                Id = rdr.GetStringValue("id"),
                FkEprdOperation = rdr.GetStringValue("fk_operation"),
                LfdNr = rdr.GetIntValue("lfdnr"),
                ArtikelNr = rdr.GetStringValue("artikelnr"),
                ArtikelTyp_Code = rdr.GetStringValue("artikeltyp"),
                Hersteller_Code = rdr.GetStringValue("hersteller"),
                Bezeichnung = rdr.GetStringValue("bezeichnung"),
                Charge = rdr.GetStringValue("charge"),
                Menge = rdr.GetDecimalValue("menge"),
                Einheit_Code = rdr.GetStringValue("einheit"),
                SerienNr = rdr.GetStringValue("seriennr")
              };
              list.Add(m);
            }
          }
          mcon.Close();
        }
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (var ncmd = new NpgsqlCommand("insert into eprd_op_artikel(id, fk_eprd_operation, lfdnr, artikelnr, artikeltyp_code, hersteller_code, bezeichnung, charge, menge, einheit_code, seriennr) values (@id, @fk_eprd_operation, @lfdnr, @artikelnr, @artikeltyp_code, @hersteller_code, @bezeichnung, @charge, @menge, @einheit_code, @seriennr)", mcon))
          {
            foreach (OPArtikelModel m in list)
            {
              // Clear keeps the reused command to the eleven parameters of the current row.
              ncmd.Parameters.Clear();
              ncmd.Parameters.AddWithValue("id", m.Id);
              ncmd.Parameters.AddWithValue("fk_eprd_operation", m.FkEprdOperation);
              ncmd.Parameters.AddWithValue("lfdnr", m.LfdNr);
              ncmd.Parameters.AddWithValue("artikelnr", m.ArtikelNr);
              ncmd.Parameters.AddWithValue("artikeltyp_code", m.ArtikelTyp_Code);
              ncmd.Parameters.AddWithValue("hersteller_code", m.Hersteller_Code);
              ncmd.Parameters.AddWithValue("bezeichnung", m.Bezeichnung);
              ncmd.Parameters.AddWithNullableValue("charge", m.Charge);
              ncmd.Parameters.AddWithValue("menge", m.Menge);
              ncmd.Parameters.AddWithValue("einheit_code", m.Einheit_Code);
              ncmd.Parameters.AddWithNullableValue("seriennr", m.SerienNr);
              ncmd.ExecuteNonQuery();
            }
          }
          mcon.Close();
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Migrieren der OPArtikel-Daten.", ex);
      }
    }

    /// <summary>
    /// Moves five sequences past the ids already in their tables. For each listed table it reads
    /// max(id) and restarts seqid_&lt;table&gt; one higher, so a highest id of 250 gives a restart
    /// at 251. An empty table yields NULL, which ExecuteScalar returns as DBNull, so maxId stays 0
    /// and the sequence restarts at 1.
    /// </summary>
    private void UpdateSequences(PostgreSQLHandler handlerNew)
    {
      try
      {
        // Each name is both a table and the suffix of its sequence, so every table listed here
        // needs a sequence named seqid_ plus exactly that name.
        string tables = "artikel_ident;eprd_gelenkstatus;schluessel;schluessel_wert;eprd_selbstauskunft";
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          // One connection serves all five tables; each table takes one read and one ALTER in
          // turn.
          foreach (string tab in tables.Split(new char[] { ';' }))
          {
            int maxId = 0;

            using (NpgsqlCommand ncmd = new NpgsqlCommand("select max(id)::integer from " + tab, mcon))
            {
              // ::integer makes a non-null result numeric, so Convert.ToInt32 can take it
              // directly.
              object id = ncmd.ExecuteScalar();
              if (id != DBNull.Value)
              {
                maxId = Convert.ToInt32(id);
              }
            }

            // Table name and number are written into the text because ALTER SEQUENCE takes no bind
            // parameters; the names come only from the fixed list above.
            using (NpgsqlCommand ncmd = new NpgsqlCommand(string.Format("alter sequence seqid_{0} restart with {1}", tab, maxId + 1), mcon))
            {
              ncmd.ExecuteNonQuery();
            }
          }
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Aktualisieren der Sequenz-IDs.", ex);
      }
    }

    /// <summary>
    /// Writes the version row with the fixed id 1. InitNewDatabase and MigrateData both call it
    /// with "4.0".
    /// </summary>
    private void InsertInitalDBVersion(PostgreSQLHandler handlerNew, string dbVersion)
    {
      try
      {
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("insert into dbversion(id, version) values (@id, @version)", mcon))
          {
            ncmd.Parameters.AddWithValue("id", 1);
            ncmd.Parameters.AddWithValue("version", dbVersion);
            ncmd.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Schreiben der DBVersion.", ex);
      }
    }

    /// <summary>
    /// Sets version, and update_am to the server's now(), on every row of dbversion, since the
    /// statement has no WHERE clause; InsertInitalDBVersion writes the single row with id 1.
    /// </summary>
    private void UpdateDBVersion(PostgreSQLHandler handlerNew, string dbVersion)
    {
      try
      {
        using (NpgsqlConnection mcon = handlerNew.Open())
        {
          using (NpgsqlCommand ncmd = new NpgsqlCommand("update dbversion set version=@version, update_am=now()", mcon))
          {
            ncmd.Parameters.AddWithValue("version", dbVersion);
            ncmd.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        throw new Exception("Fehler beim Schreiben der DBVersion.", ex);
      }
    }


    /// <summary>
    /// Copies the data of the database named by dbserver.database into the new database. The order
    /// writes rows after the rows they point to: users before records with fk_erfasser, Faelle
    /// before Operationen, and Operationen before OpArtikel. Sequences are realigned and the
    /// version row written last. Each step commits on its own, so a failure leaves the tables
    /// already copied filled.
    /// </summary>
    public void MigrateData()
    {
      try
      {
        MainVM mainVM = MainVM.Instance;

        string ip = mainVM.Params["dbserver.ip"];
        string port = mainVM.Params["dbserver.port"];
        string dbNameOld = mainVM.Params["dbserver.database"];
        string dbNameNew = mainVM.Params["NewDatabaseName"];

        // The two handlers share server, port and credentials and differ only in the database, so
        // the old and new databases have to be on the same server.
        PostgreSQLHandler handlerOld = new PostgreSQLHandler(ip, port, dbNameOld, "postgres", MainVM.Instance.PostgresPwd);
        PostgreSQLHandler handlerNew = new PostgreSQLHandler(ip, port, dbNameNew, "postgres", MainVM.Instance.PostgresPwd);

        // Mandant, Erfasser, Operateure and Artikel come first; the patient records that follow
        // point to users through fk_erfasser.
        MigrateMandant(handlerOld, handlerNew);
        MigrateErfasser(handlerOld, handlerNew);
        MigrateOperateure(handlerOld, handlerNew);
        MigrateArtikel(handlerOld, handlerNew);
        MigrateGelenkstatus(handlerOld, handlerNew);
        MigrateWiderrufe(handlerOld, handlerNew);
        MigrateSelbstauskuenfte(handlerOld, handlerNew);
        MigrateFaelle(handlerOld, handlerNew);
        MigrateOperationen(handlerOld, handlerNew);
        MigrateOpArtikel(handlerOld, handlerNew);
        // Runs only after every copy, so max(id) reflects all migrated rows.
        UpdateSequences(handlerNew);
        InsertInitalDBVersion(handlerNew, "4.0");

      }
      catch (Exception ex)
      {
        string msg = "Fehler beim Migrieren der Daten.";
        // Unlike the other public steps, this also logs the stack trace and wraps the error in a
        // new exception with the same message. The exception from the Migrate step, and the
        // original error beneath it, remain as InnerException.
        Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", msg + "\r\n" + AppFunctions.GetExceptionText(ex) + "\r\n" + ex.StackTrace));
        throw new Exception(msg, ex);
      }
    }

  }
}
