/*
 * Gives the application its PostgreSQL data access through one Npgsql connection. The constructor
 * builds that connection from appSettings and decrypts the stored password. OpenDB/CloseDB and
 * StartTransaction/CloseTransaction keep nesting counters, so nested callers share one open
 * connection and one transaction and only the outermost level acts. The query methods all use the
 * shared connection as it is and expect it to be open already. Paged searches build SQL filter
 * fragments from the three SuchModel field/value pairs, run a count query with the same filter,
 * return early on zero, and otherwise load one page with limit/offset. Detail loaders read a
 * parent row and then run one follow-up query per parent for its child rows.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Text;
using EprdEditDBRepository.Extensions;
using EprdEditDBRepository.Models;
using Npgsql;
using elrevio;

namespace EprdEditDBRepository
{
    /// <summary>
    /// Holds one connection and two nesting counters as its state. Only OpenDB and CloseDB lock;
    /// the transaction methods and the query methods do no synchronisation of their own.
    /// </summary>
    public class EprdEditDBHandler
    {
        /// <summary>
        /// Created once with an empty connection string. Init fills in the string in the
        /// constructor, and every command in this class is bound to this instance.
        /// </summary>
        private readonly NpgsqlConnection _connection = new NpgsqlConnection();
        /// <summary>
        /// Number of OpenDB calls not yet matched by a CloseDB call. The connection is opened only
        /// when this goes from 0 to 1, and closed only when it returns to 0 and the caller forces
        /// the close.
        /// </summary>
        private int _openDBCounter;
        /// <summary>
        /// The single shared transaction, or null when none is running. Its lifetime is driven by
        /// _transCounter, and callers get it through ActiveTransaction.
        /// </summary>
        private NpgsqlTransaction _trans;
        /// <summary>
        /// Nesting depth of StartTransaction calls. Commit and rollback only take effect at depth
        /// 1, and CloseTransaction disposes the transaction when the depth reaches 0.
        /// </summary>
        private int _transCounter;

        /// <summary>
        /// Lets callers create their own commands on the same connection. AddSchluesselWert also
        /// goes through this property.
        /// </summary>
        public NpgsqlConnection Connection => _connection;

        /// <summary>
        /// Only prepares the connection string. The connection stays closed until the first OpenDB
        /// call.
        /// </summary>
        public EprdEditDBHandler()
        {
            Init();
        }

        /// <summary>
        /// Runs CloseDB(true), which first decrements the counter. The connection is therefore
        /// closed only when exactly one OpenDB call is still unmatched; any other counter value
        /// leaves the state alone.
        /// </summary>
        ~EprdEditDBHandler()
        {
            CloseDB(true);
        }

        /// <summary>
        /// Reads server, user id, database, port and password from appSettings.
        /// AppSettingsReader.GetValue throws when a key is missing, so every one of the five keys
        /// must be configured.
        /// </summary>
        private void Init()
        {
            var dalneriaDBReader = new AppSettingsReader();
            var dbServer = (string) dalneriaDBReader.GetValue("server", typeof(string));
            var dbUserId = (string) dalneriaDBReader.GetValue("user id", typeof(string));
            var dbDb = (string) dalneriaDBReader.GetValue("database", typeof(string));
            var dbPort = (string) dalneriaDBReader.GetValue("port", typeof(string));
            var dbPasswd = (string) dalneriaDBReader.GetValue("password", typeof(string));
            // The configured password is a hex string. It is turned into bytes, decrypted with the
            // RSA routine and key constant from the elrevio helpers, and decoded to text with
            // Encoding.Default before going into the connection string.
            dbPasswd = System.Text.Encoding.Default.GetString(CipherFunctions.DecryptRSA(StrFunctions.HexStringToByteArray(dbPasswd),
                CipherFunctions.csRSAPPKey));
            // Plain concatenation of the five settings. CommandTimeout=20 gives every command on
            // this connection a 20-second limit, and that includes the scripts run by
            // ExecuteScript.
            _connection.ConnectionString = "server=" + dbServer + ";user id=" + dbUserId + ";password=" + dbPasswd + ";database=" +
                                   dbDb + ";port=" + dbPort + ";CommandTimeout=20";
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal; for example
        /// O'Neil becomes O''Neil. The LIKE wildcards % and _ are left untouched, so they keep
        /// their wildcard meaning in the search fragments.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Builds a timestamp condition. With a leading &lt;, &gt;, &lt;= or &gt;= it gives a plain
        /// comparison. Otherwise a 10-character value is widened to the whole day, and a longer
        /// value to the whole second. The result starts with " and " so it can be appended after
        /// "where 1=1".
        /// </summary>
        private string GetDateTimeFilter(string fieldName, string filterWert)
        {
            var fSimpleFFilter = filterWert.IndexOf(">", StringComparison.Ordinal) == 0 || filterWert.IndexOf(">=", StringComparison.Ordinal) == 0 
                 || filterWert.IndexOf("<", StringComparison.Ordinal) == 0 || filterWert.IndexOf("<=", StringComparison.Ordinal) == 0;
            // Removes every operator character from anywhere in the value, not only from the
            // front. What is left is used as the literal date text.
            var filterDate = filterWert.Replace(">=", "").Replace("<=", "").Replace("<", "").Replace(">", "");
            if (fSimpleFFilter)
            {
                // The operator is the prefix that TrimStart removes. For ">=" followed by a
                // 10-character date the value has length 12 and the trimmed text length 10, so
                // Substring(0, 2) gives ">=".
                var filterOperator = filterWert.Substring(0, filterWert.Length - filterWert.TrimStart('<', '>', '=').Length);
                var dt1 = filterOperator + "'" + EscapeSqlLiteral(filterDate) + "'";
                return " and " + fieldName + " " + dt1 + " ";
            }

            // Exactly 10 characters is taken as a date without time, such as yyyy-mm-dd. The
            // between range runs from 00:00:00.000 to 23:59:59.999, so every timestamp of that day
            // matches.
            if (filterDate.Length == 10) // only date
            {
                var dt1 = "'" + EscapeSqlLiteral(filterDate) + " 00:00:00.000'";
                var dt2 = "'" + EscapeSqlLiteral(filterDate) + " 23:59:59.999'";
                    return " and " + fieldName + " between " + dt1 + " and " + dt2 + " ";
            }
            else
            {
                // Any other length is taken to carry a time down to the second, such as yyyy-mm-dd
                // hh:mm:ss. Appending .000 and .999 covers every fraction inside that second.
                var dt1 = "'" + EscapeSqlLiteral(filterDate) + ".000'";
                var dt2 = "'" + EscapeSqlLiteral(filterDate) + ".999'";
                return " and " + fieldName + " between " + dt1 + " and " + dt2 + " ";
            }
        }
        /// <summary>
        /// Builds a condition for a date column. A leading &lt;, &gt;, &lt;= or &gt;= gives a
        /// comparison; any other value gives equality with the whole value as a quoted literal. The
        /// fragment starts with " and ".
        /// </summary>
        private string GetDateFilter(string fieldName, string filterWert)
        {
            string dt;
            var fSimpleFFilter = filterWert.IndexOf(">", StringComparison.Ordinal) == 0 || filterWert.IndexOf(">=", StringComparison.Ordinal) == 0
                 || filterWert.IndexOf("<", StringComparison.Ordinal) == 0 || filterWert.IndexOf("<=", StringComparison.Ordinal) == 0;
            if (fSimpleFFilter)
            {
                var filterDate = filterWert.Replace(">=", "").Replace("<=", "").Replace("<", "").Replace(">", "");
                // Operator extraction works the same way as in GetDateTimeFilter: the operator is
                // the run of <, > and = characters that TrimStart strips from the front.
                var filterOperator = filterWert.Substring(0, filterWert.Length - filterWert.TrimStart('<', '>', '=').Length);
                dt = filterOperator + "'" + EscapeSqlLiteral(filterDate) + "'";
            }
            else
                dt = "= '" + EscapeSqlLiteral(filterWert) + "'";

            // Example: fieldName f.gebdatumpat with value "<X" gives " and f.gebdatumpat <'X' ".
            // With a value of plain X it gives " and f.gebdatumpat = 'X' ".
            return " and " + fieldName + " " + dt + " ";
        }

        // Datenbankverbindung öffnen
        public void OpenDB()
        {
            // The lock serialises counter changes and the open itself for threads that share this
            // handler.
            lock (this)
            {
                // Only the first, outermost caller touches the connection. Nested OpenDB calls
                // just raise the counter.
                if (_openDBCounter == 0)
                {
                    try
                    {
                        // A broken connection is closed first, and the code waits 100 ms before
                        // the Closed check below reopens it.
                        if (_connection.State == ConnectionState.Broken)
                        {
                            _connection.Close();
                            System.Threading.Thread.Sleep(100);
                        }

                        // Opens only from Closed. A connection that is already open, for example
                        // one left open by CloseDB(false), is reused as it is.
                        if (_connection.State == ConnectionState.Closed)
                        {
                            _connection.Open();
                        }
                    }
                    catch (Exception e)
                    {
                        // Replaces any failure with a plain Exception whose text is the German
                        // message plus the original message. The original exception is not
                        // attached as the inner exception.
                        throw new Exception("Fehler beim Verbindungsaufbau!" + "\r\n" + e.Message);
                    }
                }

                // Reached only when opening succeeded or was not needed. A failed open leaves the
                // counter unchanged.
                _openDBCounter++;
            }
        }

        // Datenbankverbindung schließen
        public void CloseDB(bool fForceClose)
        {
            // Must be paired with an earlier OpenDB; it shares that method's lock.
            lock (this)
            {
                // Decremented before the check, so each call undoes exactly one OpenDB.
                _openDBCounter--;

                if (_openDBCounter == 0)
                {
                    try
                    {
                        // The close happens only when the count is 0 and the caller forces it.
                        // With fForceClose false the connection stays open for the next OpenDB,
                        // which then skips Open because the state is not Closed. Exceptions from
                        // Close are swallowed.
                        if (fForceClose && _connection.State != ConnectionState.Closed) _connection.Close();
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// The transaction started by StartTransaction, or null. Callers pass it to their own
        /// commands when they need them inside the transaction.
        /// </summary>
        public NpgsqlTransaction ActiveTransaction => _trans;

        // Transaktion starten
        // ruft mehrfach immer nur die beiden ersten auf BeginTrans() bzw. CommitTrans()
        // bzw RollbackTrans() auf
        public void StartTransaction()
        {
            // Only the outermost call begins a transaction, and Npgsql needs the connection to be
            // open for that. Inner calls reuse the existing one.
            if (_trans == null)
            {
                _trans = _connection.BeginTransaction();
            }

            // Every StartTransaction must later be matched by exactly one CloseTransaction.
            // Otherwise the counter never returns to 0 and the transaction is never disposed.
            _transCounter++;
        }

        // Transaktion bestaetigen
        public void CommitTransaction()
        {
            // Only the outermost level commits. Example: Start, Start (depth 2), the inner Commit
            // does nothing, the inner Close brings depth 1, the outer Commit commits, and the
            // outer Close disposes. Commit itself leaves the counter unchanged.
            if (_transCounter == 1) _trans?.Commit();
        }

        // Transaktion abbrechen, Daten nicht aktualisieren
        public void RollbackTransaction()
        {
            // An inner rollback at depth greater than 1 is ignored as well, so only the outermost
            // caller's choice takes effect.
            if (_transCounter == 1) _trans?.Rollback();
        }

        // Transaktion beenden
        public void CloseTransaction()
        {
            // Lowers the depth. Only at 0 is the transaction disposed and the field reset, after
            // which the next StartTransaction begins a new one.
            _transCounter--;

            if (_transCounter == 0)
            {
                _trans?.Dispose();
                _trans = null;
            }
        }

        // prüfen, ob eine Transaktion gestartet wurde
        public bool IsInTransaction()
        {
            // Looks at the transaction object, not at the counter.
            return _trans != null;
        }

        /// <summary>
        /// Returns the version text of the dbversion row with the highest id. It throws when the
        /// table is empty, and the string cast fails when that column holds NULL.
        /// </summary>
        public string GetCurrentDBVersion()
        {
            const string sql = "select id, version from dbversion order by id desc limit 1;";
            var command = new NpgsqlCommand(sql, _connection);
            try
            {
                // The reader is always closed in the inner finally before the command is disposed.
                // Npgsql allows only one open reader per connection, so the next query on
                // _connection would fail otherwise.
                var reader = command.ExecuteReader();
                try
                {
                    if (reader.Read())
                    {
                        // Returning from inside both try blocks still runs both finally blocks.
                        return (string)reader["version"];
                    }
                    else
                    {
                        throw new Exception("Kein Eintrag in dbversion gefunden.");
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                command.Dispose();
            }

        }

        #region Systemverwaltung Benutzer

        /// <summary>
        /// Looks up a user by exact login name through a bound parameter, then loads that user's
        /// roles with a second query. Returns null when no row matches.
        /// </summary>
        public ErfasserModel GetErfasserByName(string userName)
        {
            ErfasserModel erfasser;

            const string sql = "select * from erfasser where benutzer = @benutzer";
            var command = new NpgsqlCommand(sql, _connection);
            // The value travels as a parameter, so it needs no escaping here, unlike the search
            // filters.
            command.Parameters.AddWithValue("benutzer", userName);

            try
            {
                var reader = command.ExecuteReader();
                try
                {
                    // Only the first matching row is used if several rows share the login name.
                    if (reader.Read())
                    {
                        erfasser = new ErfasserModel
                        {
                            Id = reader.GetStringValue("id"),
                            Name = reader.GetStringValue("name"),
                            Benutzer = reader.GetStringValue("benutzer"),
                            Passwort = reader.GetStringValue("passwort"),
                            Gesperrt = reader.GetIntValue("gesperrt")
                        };

                    }
                    else
                    {
                        // The finally blocks still close the reader and dispose the command.
                        // Callers must handle null.
                        return null; // kein solcher Erfasser
                    }
                }
                finally
                {
                    // Must be closed before the role query below runs on the same connection.
                    reader.Close();
                }
            }
            finally
            {
                command.Dispose();
            }

            // Rollen zum Erfasser lesen:
            const string sqlRollen = "select er.*, sw.bezeichnung from erfasser_rolle er join schluessel_wert sw on(sw.fk_schluessel = 2 and sw.code = er.erfasser_rolle_code) where er.fk_erfasser = @fk_erfasser";
            // The inner join to the value list with key 2, matched on erfasser_rolle_code,
            // supplies the role's display text. Role rows whose code has no matching value are
            // left out.
            var commandRollen = new NpgsqlCommand(sqlRollen, _connection);
            // erfasser is always assigned here, because the no-row case has already returned.
            commandRollen.Parameters.AddWithValue("fk_erfasser", erfasser.Id);

            try
            {
                var readerRollen = commandRollen.ExecuteReader();
                try
                {
                    while (readerRollen.Read())
                    {
                        var rolle = new RolleModel
                        {
                            Code = readerRollen.GetStringValue("erfasser_rolle_code"),
                            Bezeichnung = readerRollen.GetStringValue("bezeichnung")
                        };
                        erfasser.Rollen.Add(rolle);
                    }

                }
                finally
                {
                    readerRollen.Close();
                }
            }
            finally
            {
                commandRollen.Dispose();
            }

            return erfasser;
        }
        
        /// <summary>
        /// Loads every user without a filter, then runs one role query per user. The number of
        /// queries grows with the number of users.
        /// </summary>
        public List<ErfasserModel> GetAlleErfasser()
        {
            var erfasserList = new List<ErfasserModel>();

            const string sql = "select * from erfasser";
            var command = new NpgsqlCommand(sql, _connection);

            try
            {
                var reader = command.ExecuteReader();
                try
                {
                    while (reader.Read())
                    {
                        var erfasser = new ErfasserModel
                        {
                            Id = reader.GetStringValue("id"),
                            Name = reader.GetStringValue("name"),
                            Benutzer = reader.GetStringValue("benutzer"),
                            Passwort = reader.GetStringValue("passwort"),
                            Gesperrt = reader.GetIntValue("gesperrt")
                        };
                        erfasserList.Add(erfasser);
                    }

                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                command.Dispose();
            }

            // With no users there is nothing to add roles to, so the role query is skipped. The
            // braced block below runs in every other case.
            if (erfasserList.Count <= 0) return erfasserList;
            {
                // Rollen zu allen Erfassern lesen:
                const string sqlRollen = "select er.*, sw.bezeichnung from erfasser_rolle er join schluessel_wert sw on(sw.fk_schluessel = 2 and sw.code = er.erfasser_rolle_code) where er.fk_erfasser = @fk_erfasser";
                // One command is reused for all users; only its parameter changes on each pass.
                var commandRollen = new NpgsqlCommand(sqlRollen, _connection);
                try
                {
                    foreach (var erfasser in erfasserList)
                    {
                        // Clearing first keeps exactly one fk_erfasser parameter bound to the
                        // current user's id.
                        commandRollen.Parameters.Clear();
                        commandRollen.Parameters.AddWithValue("fk_erfasser", erfasser.Id);

                        var readerRollen = commandRollen.ExecuteReader();
                        try
                        {
                            while (readerRollen.Read())
                            {
                                var rolle = new RolleModel
                                {
                                    Code = readerRollen.GetStringValue("erfasser_rolle_code"),
                                    Bezeichnung = readerRollen.GetStringValue("bezeichnung")
                                };
                                erfasser.Rollen.Add(rolle);
                            }

                        }
                        finally
                        {
                            // Each reader is closed before the next ExecuteReader on the same
                            // command and connection.
                            readerRollen.Close();
                        }

                    }
                }
                finally
                {
                    commandRollen.Dispose();
                }

            }
            return erfasserList;
        }

        #endregion Systemverwaltung Benutzer

        #region Systemverwaltung Operateure

        /// <summary>
        /// Reads all operator rows in table order, which is unspecified, and with no filter. An
        /// empty table gives an empty list.
        /// </summary>
        public List<OperateurModel> GetAlleOperateure()
        {
            var operateurList = new List<OperateurModel>();

            const string sql = "select * from operateur";
            var command = new NpgsqlCommand(sql, _connection);

            try
            {
                var reader = command.ExecuteReader();
                try
                {
                    while (reader.Read())
                    {
                        var ope = new OperateurModel
                        {
                            Id = reader.GetStringValue("id"),
                            Titel = reader.GetStringValue("titel"),
                            Nachname = reader.GetStringValue("nachname"),
                            Vorname = reader.GetStringValue("vorname")
                         };
                        operateurList.Add(ope);
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                command.Dispose();
            }
            return operateurList;
        }

        #endregion Systemverwaltung Operateure


        #region Falleingabe / Bearbeitung

        /// <summary>
        /// Maps a search field key to an SQL fragment over the aliases f, op and e from GetFaelle.
        /// Unknown keys, including null, match no case and give "", so the filter is silently
        /// ignored. '*' in the input becomes the LIKE wildcard '%'.
        /// </summary>
        private string GetFaelleFilterSqlForField(string filterName, string filterWert)
        {
            var s = "";
            switch (filterName)
            {
                case "optKHIntKennz":
                {
                    // Lowercasing both the column and the value makes the match case-insensitive.
                    // Example: "AB*" becomes "ab%".
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                    // No wildcard is added, so a value without '*' must match the whole column.
                    s = " and lower(f.khintkennz) like '" + tmpWert + "' ";
                    break;
                }

                case "optPatName":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                    // The same pattern is tried against first name and last name, and a match on
                    // either one is enough.
                    s = " and (lower(f.vorname) like '" + tmpWert + "' or lower(f.nachname) like '" + tmpWert + "') ";
                    break;
                }

                case "optPatVersNr":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                    s = " and lower(f.vnrpat) like '" + tmpWert + "' ";
                    break;
                }

                case "optPatKK":
                {
                    // Neither side is lowercased here, so this match is case-sensitive.
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%'));
                    s = " and f.kkpat like '" + tmpWert + "' ";
                    break;
                }

                case "optAufnDatum":
                {
                    // Date columns go through GetDateFilter (equality or comparison). The
                    // timestamp erstelltam below goes through GetDateTimeFilter (a day or second
                    // range).
                    s = GetDateFilter("f.aufndatum", filterWert);
                    break;
                }

                case "optOPDatum":
                {
                    // op.opdatum comes from the left join on operations in GetFaelle. Cases
                    // without an operation have NULL there and drop out under this filter.
                    s = GetDateFilter("op.opdatum", filterWert);
                    break;
                }

                case "optErstelltAm":
                {
                    s = GetDateTimeFilter("f.erstelltam", filterWert);
                    break;
                }

                case "optGebDatum":
                {
                    s = GetDateFilter("f.gebdatumpat", filterWert);
                    break;
                }

                case "optGeschlecht":
                {
                    // Upper-cases the value, then turns M into 1 and W into 2; for example "w"
                    // becomes "2". Other characters stay as they are, and '*' is not turned into
                    // '%' here.
                    var filterWert2 = EscapeSqlLiteral(filterWert.ToUpper().Replace('M', '1').Replace('W', '2'));
                    s = " and f.geschlecht_code like '" + filterWert2 + "' ";
                    break;
                }

                case "optErfasser":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                    // Matches the user's display name (e.name), not the login.
                    s = " and lower(e.name) like '" + tmpWert + "' ";
                    break;
                }

                case "optArtNr":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                    // A correlated subquery counts the articles of the row's operation whose
                    // article number matches. Any count above 0 keeps the row. Cases without an
                    // operation give a count of 0 and are excluded.
                    s = " and (select count(art.*) from eprd_op_artikel art where art.fk_eprd_operation = op.id and lower(art.artikelnr) like '" +
                        tmpWert + "') > 0 ";
                    break;
                }

                case "optArtCharge":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                    // An article matches when either its batch or its serial number fits the
                    // pattern.
                    s = " and (select count(art.*) from eprd_op_artikel art where art.fk_eprd_operation = op.id and (" +
                        "lower(art.charge) like '" + tmpWert + "' or lower(art.seriennr) like '" + tmpWert + "')) > 0 ";
                    break;
                }

                case "optArtHersteller":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                    // The manufacturer name comes from the value list with key 4, matched on
                    // hersteller_code. When no value matches, lower(NULL) is not LIKE anything, so
                    // that article is not counted.
                    s = " and (select count(art.*) from eprd_op_artikel art left outer join schluessel_wert sw on " +
                        "(sw.fk_schluessel = 4 and sw.code = art.hersteller_code) where art.fk_eprd_operation = op.id and " +
                        "lower(sw.bezeichnung) like '" + tmpWert + "') > 0 ";
                    break;
                }

                case "optEWReg":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert);
                    // Exact equality with the value as a quoted literal, with no wildcard and no
                    // case change. The next three cases follow the same rule for their own
                    // columns.
                    s = " and f.ewreg = '" + tmpWert + "' ";
                    break;
                }

                case "optEWSpei":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert);
                    s = " and f.ewspei = '" + tmpWert + "' ";
                    break;
                }

                case "optEWFrueh":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert);
                    s = " and f.ewfrueh = '" + tmpWert + "' ";
                    break;
                }

                case "optEWKhAw":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert);
                    s = " and f.ewkhaw = '" + tmpWert + "' ";
                    break;
                }

                case "optSatzId":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%'));
                    // Case-sensitive, like optPatKK, with '*' as the wildcard.
                    s = " and f.satzid like '" + tmpWert + "' ";
                    break;
                }
            }

            return s;
        }
        /// <summary>
        /// Combines up to three field/value pairs with "and". A pair is skipped when its value is
        /// null, empty or only whitespace. The untrimmed value is passed on, so surrounding spaces
        /// become part of the pattern.
        /// </summary>
        private string GetFaelleFilterSql(SuchModel model)
        {
            var sb = new StringBuilder("");

            if (!String.IsNullOrEmpty(model.SuchWert1?.Trim()))
            {
                sb.Append(GetFaelleFilterSqlForField(model.SuchFeld1, model.SuchWert1));
            }
            if (!String.IsNullOrEmpty(model.SuchWert2?.Trim()))
            {
                sb.Append(GetFaelleFilterSqlForField(model.SuchFeld2, model.SuchWert2));
            }
            if (!String.IsNullOrEmpty(model.SuchWert3?.Trim()))
            {
                sb.Append(GetFaelleFilterSqlForField(model.SuchFeld3, model.SuchWert3));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Paged case search. statusFilter and the SuchModel filters are shared by the count query
        /// and the page query, so AnzahlGefilterteZeilen describes the same row set that is being
        /// paged through.
        /// </summary>
        public SuchErgebnisModel<FallSucheZeilenModel> GetFaelle(SuchModel model, string statusFilter)
        {
            // AnzeigeSeite is 1-based. Example: ZeilenProSeite 20 and AnzeigeSeite 3 give "limit
            // 20 offset 40"; page 1 gives offset 0.
            var sLimitoffset = $" limit {model.ZeilenProSeite} offset {model.ZeilenProSeite * (model.AnzeigeSeite - 1)}";

            var result = new SuchErgebnisModel<FallSucheZeilenModel>();
            #region Anzahl ermitteln

            // statusFilter is inserted as-is right after "in", so the caller must pass a complete
            // parenthesised list such as "(1,2)".
            var filter = " and f.status in " + statusFilter + " " + GetFaelleFilterSql(model);

            // Uses the same joins as the page query. Because of the left join on operations it
            // counts one row per case-operation pair, and one row for a case with no operation.
            var cmdReadCnt = new NpgsqlCommand("select count(*)::integer from eprd_fall f " +
                "left outer join eprd_operation op on (op.fk_eprd_fall = f.id) join erfasser e on (e.id = f.fk_erfasser) " +
                "where 1=1 " + filter, _connection);
            try
            {
                // count(*)::integer makes the scalar an Int32, so the cast holds; ?? 0 covers a
                // null result.
                result.AnzahlGefilterteZeilen = (int)(cmdReadCnt.ExecuteScalar() ?? 0);
            }
            finally
            {
                cmdReadCnt.Dispose();
            }
            #endregion AnzahlErmittlung

            // With nothing to show, the page query is skipped and Zeilen stays empty.
            if (result.AnzahlGefilterteZeilen <= 0) return result;
            {
                // Newest first by creation time. The where clause is the same as in the count
                // query.
                var sql = "select f.*, op.opdatum, e.name as erfasser from eprd_fall f " +
                    "left outer join eprd_operation op on (op.fk_eprd_fall = f.id) join erfasser e on (e.id = f.fk_erfasser) " +
                    "where 1=1 " +
                    filter +
                    " order by f.erstelltam desc" +
                    sLimitoffset;
                var command = new NpgsqlCommand(sql, _connection);
                try
                {
                    var reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            // PatName reads the raw columns. A NULL name formats as empty text,
                            // giving for example "Nachname, " with no first name.
                            var zeile = new FallSucheZeilenModel
                            {
                                Id = reader.GetStringValue("id"),
                                Status = reader.GetIntValue("status"),
                                ErstelltAm = reader.GetDateTimeValue("erstelltam"),
                                AufnDatum = reader.GetDateTimeValue("aufndatum"),
                                KhIntKennz = reader.GetStringValue("khintkennz"),
                                PatName = $"{reader["nachname"]}, {reader["vorname"]}",
                                KKPat = reader.GetStringValue("kkpat"),
                                VNrPat = reader.GetStringValue("vnrpat"),
                                GebDatumPat = reader.GetDateTimeValue("gebdatumpat"),
                                Geschlecht_Code = reader.GetStringValue("geschlecht_code"),
                                EWReg = reader.GetIntValue("ewreg"),
                                EWFrueh = reader.GetIntValue("ewfrueh"),
                                EWSpei = reader.GetIntValue("ewspei"),
                                EWKhAw = reader.GetIntValue("ewkhaw"),
                                Erfasser = reader.GetStringValue("erfasser"),
                                OPDatum = reader.GetNullableDateTimeValue("opdatum"),
                                Uebertragen = reader.GetIntValue("uebertragen")
                            };
                            // Alter berechnen:
                            var d1 = zeile.AufnDatum;
                            var d2 = zeile.GebDatumPat;
                            // Age at admission: the year difference minus one, then plus one if
                            // the admission month and day are on or after the birthday's month and
                            // day.
                            zeile.AlterAufn = d1.Year - d2.Year - 1;
                            // Month and day are compared as month*100+day. Example: a birthday of
                            // month 6 day 15 gives 615. Admission on month 6 day 14 (614) keeps
                            // the lower age, and admission on day 15 (615) adds the year.
                            if (d1.Month * 100 + d1.Day >= d2.Month * 100 + d2.Day) zeile.AlterAufn += 1;

                            result.Zeilen.Add(zeile);
                        }

                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                finally
                {
                    command.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Loads one case with all its operations, and each operation's articles, through
        /// parameterised queries. Throws when the id matches no row.
        /// </summary>
        public FallModel GetFallById(string fallId)
        {
            FallModel fall;

            const string sql = "select * from eprd_fall where id = @id";
            var command = new NpgsqlCommand(sql, _connection);
            // Bound as a parameter; the same fallId is bound again for the operation query.
            command.Parameters.AddWithValue("id", fallId);

            try
            {
                var reader = command.ExecuteReader();
                try
                {
                    if (reader.Read())
                    {
                        fall = new FallModel
                        {
                            Id = reader.GetStringValue("id"),
                            FkErfasser = reader.GetStringValue("fk_erfasser"),
                            ErstelltAm = reader.GetDateTimeValue("erstelltam"),
                            GeaendertAm = reader.GetNullableDateTimeValue("geaendertam"),
                            FreigegebenAm = reader.GetNullableDateTimeValue("freigegebenam"),
                            GesendetAm = reader.GetNullableDateTimeValue("gesendetam"),
                            Status = reader.GetIntValue("status"),
                            SatzId = reader.GetStringValue("satzid"),
                            Version = reader.GetIntValue("version"),
                            AufnDatum = reader.GetDateTimeValue("aufndatum"),
                            KhIntKennz = reader.GetStringValue("khintkennz"),
                            KKPat = reader.GetStringValue("kkpat"),
                            VNrPat = reader.GetStringValue("vnrpat"),
                            GebDatumPat = reader.GetDateTimeValue("gebdatumpat"),
                            Geschlecht_Code = reader.GetStringValue("geschlecht_code"),
                            EwReg = reader.GetIntValue("ewreg"),
                            EwFrueh = reader.GetIntValue("ewfrueh"),
                            EwSpei = reader.GetIntValue("ewspei"),
                            EwKhAw = reader.GetNullableIntValue("ewkhaw"),
                            Info = reader.GetStringValue("info"),
                            Titel = reader.GetStringValue("titel"),
                            Vorname = reader.GetStringValue("vorname"),
                            Nachname = reader.GetStringValue("nachname"),
                            Strasse = reader.GetStringValue("strasse"),
                            PLZ = reader.GetStringValue("plz"),
                            Ort = reader.GetStringValue("ort"),
                            Valide = reader.GetNullableIntValue("valide"),
                            Active_Flag = reader.GetNullableIntValue("active_flag"),
                            Uebertragen = reader.GetNullableIntValue("uebertragen"),
                            KoerperGroesse = reader.GetNullableIntValue("koerpergroesse"),
                            KoerperGewicht = reader.GetNullableIntValue("koerpergewicht")
                        };
                    }
                    else
                    {
                        // Unlike GetErfasserByName, a missing row is an exception here, not null.
                        throw new Exception("Es wurde kein passender Fall gefunden.");
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                command.Dispose();
            }

            // Operationen lesen:
            const string sql2 = "select * from eprd_operation where fk_eprd_fall = @fk_eprd_fall order by opnummer";
            // Operations are ordered by opnummer, so fall.Operationen keeps that order.
            var command2 = new NpgsqlCommand(sql2, _connection);
            command2.Parameters.AddWithValue("fk_eprd_fall", fallId);

            try
            {
                var reader = command2.ExecuteReader();
                try
                {
                    while (reader.Read())
                    {
                        var op = new OperationModel
                        {
                            Id = reader.GetStringValue("id"),
                            FkEprdFall = reader.GetStringValue("fk_eprd_fall"),
                            OPNummer = reader.GetIntValue("opnummer"),
                            OPDatum = reader.GetDateTimeValue("opdatum"),
                            Gelenk_Code = reader.GetStringValue("gelenk_code"),
                            Seite_Code = reader.GetStringValue("seite_code"),
                            ArtEingriff_Code = reader.GetStringValue("arteingriff_code"),
                            VorOP_Code = reader.GetStringValue("vorop_code"),
                            Wechselgrund_Code = reader.GetStringValue("wechselgrund_code"),
                            Freitext = reader.GetStringValue("freitext"),
                            ZweiZeitWechsel = reader.GetNullableIntValue("zweizeit_wechsel"),
                            ArztTitel = reader.GetStringValue("arzt_titel"),
                            ArztVorname = reader.GetStringValue("arzt_vorname"),
                            ArztNachname = reader.GetStringValue("arzt_nachname")
                        };
                        // Every operation is collected first, because the article queries can only
                        // run after this reader is closed.
                        fall.Operationen.Add(op);
                    }

                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                command2.Dispose();
            }

            // OP-Artikel lesen:
            foreach (var op in fall.Operationen)
            {
                // A new command per operation runs one article query each, ordered by lfdnr.
                const string sql3 = "select * from eprd_op_artikel where fk_eprd_operation = @fk_eprd_operation order by lfdnr";
                var command3 = new NpgsqlCommand(sql3, _connection);
                command3.Parameters.AddWithValue("fk_eprd_operation", op.Id);

                try
                {
                    // The previous reader is already closed, so this ExecuteReader can run on the
                    // shared connection.
                    var reader = command3.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            var artikel = new OPArtikelModel
                            {
                                Id = reader.GetStringValue("id"),
                                FkEprdOperation = reader.GetStringValue("fk_eprd_operation"),
                                LfdNr = reader.GetIntValue("lfdnr"),
                                ArtikelNr = reader.GetStringValue("artikelnr"),
                                ArtikelTyp_Code = reader.GetStringValue("artikeltyp_code"),
                                Hersteller_Code = reader.GetStringValue("hersteller_code"),
                                Bezeichnung = reader.GetStringValue("bezeichnung"),
                                Charge = reader.GetStringValue("charge"),
                                Menge = reader.GetDecimalValue("menge"),
                                Einheit_Code = reader.GetStringValue("einheit_code"),
                                SerienNr = reader.GetStringValue("seriennr")
                            };
                            op.OPArtikel.Add(artikel);
                        }

                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                finally
                {
                    command3.Dispose();
                }

            }

            // Returns the case with its operations and, for each operation, its articles attached.
            return fall;
        }


        /// <summary>
        /// Loads key lists with their values. keyFilter must not be null, since Trim is called on
        /// it. An empty or whitespace-only filter loads every key. Otherwise the untrimmed text
        /// must equal the name exactly.
        /// </summary>
        public List<SchluesselModel> GetSchluessel(string keyFilter="")
        {
            var strSql = "select * from schluessel";
            // The where clause and its parameter are added under the same condition, so the
            // placeholder is always bound.
            if (keyFilter.Trim().Length > 0) strSql += " where name = @name";
            var command = new NpgsqlCommand(strSql, _connection);
            if (keyFilter.Trim().Length > 0) command.Parameters.AddWithValue("name", keyFilter);
            var result = new List<SchluesselModel>();

            try
            {
                var reader = command.ExecuteReader();
                try
                {
                    while (reader.Read())
                    {
                        var schluessel = new SchluesselModel()
                        {
                            Id = reader.GetIntValue("id"),
                            Name = reader.GetStringValue("name")
                        };
                        result.Add(schluessel);
                    }

                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                command.Dispose();
            }

            // Schlüssel-Werte lesen:
            const string sqlWerte = "select * from schluessel_wert where fk_schluessel = @fk_schluessel";
            // One value query per key, reusing this command with a fresh parameter on each pass.
            var commandWerte = new NpgsqlCommand(sqlWerte, _connection);

            try
            {
                foreach (var schluessel in result)
                {
                    commandWerte.Parameters.Clear();
                    // schluessel.Id comes from the first query, and the loop runs only after that
                    // reader has closed.
                    commandWerte.Parameters.AddWithValue("fk_schluessel", schluessel.Id);

                    var readerWerte = commandWerte.ExecuteReader();
                    try
                    {
                        while (readerWerte.Read())
                        {
                            var schluesselWert = new SchluesselWertModel
                            {
                                Id = readerWerte.GetIntValue("id"),
                                FkSchluessel = readerWerte.GetIntValue("fk_schluessel"),
                                Code = readerWerte.GetStringValue("code"),
                                Bezeichnung = readerWerte.GetStringValue("bezeichnung")
                            };
                            schluessel.SchluesselWerte.Add(schluesselWert);
                        }

                    }
                    finally
                    {
                        readerWerte.Close();
                    }
                }


            }
            finally
            {
                commandWerte.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Inserts a value into an existing key list. The id comes from the sequence
        /// seqid_schluessel_wert. The command is created without a transaction.
        /// </summary>
        public void AddSchluesselWert(int schluesselId, string schluesselCode, string schluesselBezeichnung)
        {
            const string strSql = "insert into schluessel_wert (id, fk_schluessel, code, bezeichnung) values (nextval('seqid_schluessel_wert'), @fk_schluessel, @code, @bezeichnung)";
            using (var command = new NpgsqlCommand(strSql, Connection))
            {
                command.Parameters.AddWithValue("@fk_schluessel", schluesselId);
                command.Parameters.AddWithValue("@code", schluesselCode);
                command.Parameters.AddWithValue("@bezeichnung", schluesselBezeichnung);
                // using disposes the command even when the insert throws.
                command.ExecuteNonQuery();
            }
        }
        #endregion Falleingabe / Bearbeitung

        #region Mandant
        /// <summary>
        /// Returns the first row of mandant. The query has no order, so with several rows which one
        /// comes back is not fixed. Throws when the table is empty.
        /// </summary>
        public MandantModel GetMandant()
        {
            const string sql = "select * from mandant";
            var command = new NpgsqlCommand(sql, _connection);

            try
            {
                var reader = command.ExecuteReader();
                try
                {
                    if (reader.Read())
                    {
                        var mandant = new MandantModel
                        {
                            Id = reader.GetStringValue("id"),
                            MandantenNr = reader.GetStringValue("mandantennr"),
                            MandantenName = reader.GetStringValue("mandantenname"),
                            LizenzKey = reader.GetStringValue("lizenzkey"),
                            IkNrKh = reader.GetStringValue("iknrkh"),
                            Standort = reader.GetStringValue("standort"),
                            BsNr = reader.GetIntValue("bsnr")
                        };
                        return mandant;
                    }
                    else
                    {
                        // The finally blocks still close the reader and dispose the command before
                        // this propagates.
                        throw new Exception("Kein Eintrag in mandant gefunden.");
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                command.Dispose();
            }

        }
        #endregion

        #region Sperren
        /// <summary>
        /// Sets the case's status to 8 in its own short transaction, independent of _trans. Npgsql
        /// allows only one transaction per connection, so this must not be called while
        /// StartTransaction is active.
        /// </summary>
        public void LockEprdCase(string fallId)
        {
            var trans = _connection.BeginTransaction();
            try
            {
                const string sql = "update eprd_fall set status = 8 where id=@id";
                using (var cmd = new NpgsqlCommand(sql, _connection, trans))
                {
                    cmd.Parameters.AddWithValue("id", fallId);
                    // Affects zero rows when the id does not exist, and that is not reported as an
                    // error.
                    cmd.ExecuteNonQuery();
                }

                // Commit, then dispose. The catch block below rolls back, disposes and rethrows
                // with "throw;", which keeps the original stack.
                trans.Commit();
                trans.Dispose();
            }
            catch (Exception)
            {
                trans.Rollback();
                trans.Dispose();
                throw;
            }

        }

        #endregion

        #region InternArtikel

        /// <summary>
        /// Article filter fragments over the aliases a, sw and sw2 from GetIntArtikel. These
        /// fragments start with "and" without a leading space and rely on the trailing space of
        /// "where 1 = 1 " and of the previous fragment. Unknown keys give "".
        /// </summary>
        private string GetArtikelFilterSqlForField(string filterName, string filterWert)
        {
            var s = "";
            switch (filterName)
            {
                case "optArticleNr":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        // Matches any of the article's idents, not only the primary one.
                        s = "and a.id in (select fk_artikel from artikel_ident where lower(ident) like '" + tmpWert + "') ";
                        break;
                    }

                case "optArticleType":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        // sw is the value list with key 5, joined on arttyp_code, so this filters
                        // on the type's display text.
                        s = "and lower(sw.bezeichnung) like '" + tmpWert + "' ";
                        break;
                    }

                case "optArticleName":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = "and lower(a.bezeichnung) like '" + tmpWert + "' ";
                        break;
                    }

                case "optProducer":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        // sw2 is the value list with key 4, joined on hersteller_code, so this
                        // filters on the manufacturer's display text.
                        s = "and lower(sw2.bezeichnung) like '" + tmpWert + "' ";
                        break;
                    }
            }

            return s;
        }
        /// <summary>
        /// Same combining rule as GetFaelleFilterSql: up to three pairs, blank values skipped, and
        /// fragments appended in order.
        /// </summary>
        private string GetArtikelFilterSql(SuchModel model)
        {
            var sb = new StringBuilder("");

            if (!String.IsNullOrEmpty(model.SuchWert1?.Trim()))
            {
                sb.Append(GetArtikelFilterSqlForField(model.SuchFeld1, model.SuchWert1));
            }
            if (!String.IsNullOrEmpty(model.SuchWert2?.Trim()))
            {
                sb.Append(GetArtikelFilterSqlForField(model.SuchFeld2, model.SuchWert2));
            }
            if (!String.IsNullOrEmpty(model.SuchWert3?.Trim()))
            {
                sb.Append(GetArtikelFilterSqlForField(model.SuchFeld3, model.SuchWert3));
            }

            return sb.ToString();
        }
        /// <summary>
        /// Paged article search. Inner joins to the primary ident (is_prim = 1) and to both value
        /// lists mean that articles without a primary ident or with an unmatched code are neither
        /// counted nor listed.
        /// </summary>
        public SuchErgebnisModel<ArtikelSucheZeilenModel> GetIntArtikel(SuchModel model)
        {
            // Same 1-based paging as GetFaelle; for example 10 rows on page 2 give offset 10.
            var sLimitoffset = $" limit {model.ZeilenProSeite} offset {model.ZeilenProSeite * (model.AnzeigeSeite - 1)}";

            var result = new SuchErgebnisModel<ArtikelSucheZeilenModel>();
            #region Anzahl ermitteln

            var filter = GetArtikelFilterSql(model);

            // The count uses the same joins and filter as the page query, so the total matches the
            // rows being paged.
            var cmdReadCnt = new NpgsqlCommand("select count(*)::integer from artikel a " + 
                "join artikel_ident ai on (ai.fk_artikel = a.id and ai.is_prim = 1) " + 
                "join schluessel_wert sw on (sw.fk_schluessel = 5 and sw.code = a.arttyp_code) " +
                "join schluessel_wert sw2 on (sw2.fk_schluessel = 4 and sw2.code = a.hersteller_code) " +
                "where 1 = 1 " + filter, _connection);
            try
            {
                result.AnzahlGefilterteZeilen = (int)(cmdReadCnt.ExecuteScalar() ?? 0);
            }
            finally
            {
                cmdReadCnt.Dispose();
            }
            #endregion AnzahlErmittlung

            if (result.AnzahlGefilterteZeilen <= 0) return result;
            {
                // Sorted by manufacturer name, then article name. The primary ident is returned as
                // primartikelident.
                var sql = "select a.*, ai.ident as primartikelident, sw.bezeichnung as artikeltyp, sw2.bezeichnung as hersteller from artikel a " +
                    "join artikel_ident ai on (ai.fk_artikel = a.id and ai.is_prim = 1) " +
                    "join schluessel_wert sw on (sw.fk_schluessel = 5 and sw.code = a.arttyp_code) " +
                    "join schluessel_wert sw2 on (sw2.fk_schluessel = 4 and sw2.code = a.hersteller_code) " +
                    "where 1 = 1 " + filter +
                    " order by sw2.bezeichnung, a.bezeichnung" +
                    sLimitoffset;
                var command = new NpgsqlCommand(sql, _connection);
                try
                {
                    var reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            var zeile = new ArtikelSucheZeilenModel
                            {
                                Id = reader.GetStringValue("id"),
                                ArtTypCode = reader.GetStringValue("arttyp_code"),
                                ArtikelTyp = reader.GetStringValue("artikeltyp"),
                                HerstellerCode = reader.GetStringValue("hersteller_code"),
                                Hersteller = reader.GetStringValue("hersteller"),
                                Bezeichnung = reader.GetStringValue("bezeichnung"),
                                PrimArtikelIdent = reader.GetStringValue("primartikelident")
                            };

                            result.Zeilen.Add(zeile);
                        }

                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                finally
                {
                    command.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Finds articles where any ident equals refNr, ignoring case, and attaches all of each
        /// article's idents. Any failure is traced and rethrown wrapped, with the original
        /// exception kept as inner.
        /// </summary>
        public  List<ArtikelModelExt> FindIntArtikel(string refNr)
        {
            var artikelExt = new List<ArtikelModelExt>();

            try
            {
                // The inner joins drop articles whose type or manufacturer code has no matching
                // value in the lists with keys 5 and 4.
                const string sql = "select a.*, sw.bezeichnung as artikeltyp, sw2.bezeichnung as hersteller from artikel a " +
                                "join schluessel_wert sw on (sw.fk_schluessel = 5 and sw.code = a.arttyp_code) " +
                                "join schluessel_wert sw2 on (sw2.fk_schluessel = 4 and sw2.code = a.hersteller_code) " +
                                "where a.id in (select fk_artikel from artikel_ident where lower(ident) = lower(@ident)) ";
                var command = new NpgsqlCommand(sql, _connection);
                try
                {
                    // The value is compared via lower() on both sides, so "abc" and "ABC" find the
                    // same article.
                    command.Parameters.AddWithValue("@ident", refNr);

                    var reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            var artikel = new ArtikelModelExt
                            {
                                Id = reader.GetStringValue("id"),
                                Hersteller_Code = reader.GetStringValue("hersteller_code"),
                                Hersteller = reader.GetStringValue("hersteller"),
                                ArtikelTyp_Code = reader.GetStringValue("arttyp_code"),
                                ArtikelTyp = reader.GetStringValue("artikeltyp"),
                                Bezeichnung = reader.GetStringValue("bezeichnung")
                            };
                            artikelExt.Add(artikel);
                        }

                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                finally
                {
                    command.Dispose();
                }

                // Idents:
                const string sqlIdent = "select * from artikel_ident where fk_artikel = @fk_artikel ";
                var commandIdent = new NpgsqlCommand(sqlIdent, _connection);
                try
                {
                    foreach (var artikel in artikelExt)
                    {
                        commandIdent.Parameters.Clear();
                        // Rebound for each article, so each reader returns only that article's
                        // idents.
                        commandIdent.Parameters.AddWithValue("@fk_artikel", artikel.Id);

                        var readerIdt = commandIdent.ExecuteReader();
                        try
                        {
                            while (readerIdt.Read())
                            {
                                var ident = new ArtikelIdentModel
                                {
                                    Id = readerIdt.GetIntValue("id"),
                                    FkArtikel = artikel.Id,
                                    Ident = readerIdt.GetStringValue("ident"),
                                    IsPrim = readerIdt.GetIntValue("is_prim")
                                };
                                artikel.Idents.Add(ident);
                            }

                        }
                        finally
                        {
                            readerIdt.Close();
                        }

                    }
                }
                finally
                {
                    commandIdent.Dispose();
                }

            }
            catch (Exception e)
            {
                var msg = "Fehler bei der Suche nach internen Artikeln." + "\r\n" + AppFunctions.GetExceptionText(e);
                // The full exception text goes to Trace, while the thrown exception carries only
                // the short message plus the inner exception.
                Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", msg));
                throw new Exception("Fehler bei der Suche nach internen Artikeln.", e);
            }

            return artikelExt;
        }

        /// <summary>
        /// Checks the idents one at a time and returns true at the first one that already belongs
        /// to an article of this manufacturer. An empty array gives false without any query, and a
        /// null array throws.
        /// </summary>
        public bool IntArtikelExists(string[] idents, string herstellerCode)
        {
            // soll einem Artikel mit Hersteller eine der als Parameter übergebenen Artikel-Idents zugeordnet sein?
            const string sql = "select count(*)::integer from artikel a where (a.hersteller_code = @hersteller_code) and (@ident in (select ident from artikel_ident ai where ai.fk_artikel = a.id))";

            var command = new NpgsqlCommand(sql, _connection);

            try
            {
                foreach (var ident in idents)
                {
                    // Both parameters are cleared and bound again for each ident.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@hersteller_code", herstellerCode);
                    command.Parameters.AddWithValue("@ident", ident);
                    // Returning from inside the try still disposes the command in the finally.
                    if ((int)(command.ExecuteScalar() ?? 0) > 0) return true;

                }
            }
            finally
            {
                command.Dispose();
            }

            return false;
        }

        #endregion InternArtikel

        /// <summary>
        /// Sends the whole script as one command text, so it is subject to the 20-second
        /// CommandTimeout from the connection string. It runs outside _trans unless the caller
        /// arranges otherwise.
        /// </summary>
        public void ExecuteScript(string script)
        {
            try
            {
                var command = new NpgsqlCommand(script, _connection);
                try
                {
                    command.ExecuteNonQuery();
                }
                finally
                {
                    command.Dispose();
                }
            }
            catch (Exception e)
            {
                var msg = "Fehler beim Ausführen eines Skripts." + "\r\n" + AppFunctions.GetExceptionText(e);
                Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", msg));
                // Logs the full exception text, then rethrows with the original as inner
                // exception, following the same pattern as FindIntArtikel.
                throw new Exception("Fehler beim Ausführen eines Skripts.", e);
            }
        }
        #region Erfasser
        /// <summary>
        /// User filters over alias e. Unlike the case filters, the text filters append '%', so they
        /// match by prefix: "mei" becomes like 'mei%'. Unknown keys give "".
        /// </summary>
        private string GetErfasserFilterSqlForField(string filterName, string filterWert)
        {
            var s = "";
            switch (filterName)
            {
                case "optUserName":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                    s = "and (lower(e.benutzer) like '" + tmpWert + "%') ";
                    break;
                }

                case "optDisplayName":
                {
                    var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                    s = "and (lower(e.name) like '" + tmpWert + "%') ";
                    break;
                }

                case "optLocked":
                {
                    // Only "ja" or "1", ignoring case, gives 1; any other text, including "nein",
                    // gives 0. The value is a number, so no quoting is needed.
                    var val = 0;
                    var tmpWert = filterWert.ToLower();
                    switch (tmpWert)
                    {
                        case "ja":
                            val = 1;
                            break;
                        case "1":
                            val = 1;
                            break;
                    }

                    // gesperrt has no alias; it resolves against the only table in the GetErfasser
                    // queries.
                    s = $"and (gesperrt = {val}) ";
                    break;
                }
            }

            return s;
        }
        /// <summary>
        /// Same combining rule as the other filter builders: up to three pairs, blank values
        /// skipped.
        /// </summary>
        private string GetErfasserFilterSql(SuchModel model)
        {
            var sb = new StringBuilder("");

            if (!String.IsNullOrEmpty(model.SuchWert1?.Trim()))
            {
                sb.Append(GetErfasserFilterSqlForField(model.SuchFeld1, model.SuchWert1));
            }
            if (!String.IsNullOrEmpty(model.SuchWert2?.Trim()))
            {
                sb.Append(GetErfasserFilterSqlForField(model.SuchFeld2, model.SuchWert2));
            }
            if (!String.IsNullOrEmpty(model.SuchWert3?.Trim()))
            {
                sb.Append(GetErfasserFilterSqlForField(model.SuchFeld3, model.SuchWert3));
            }

            return sb.ToString();
        }
        /// <summary>
        /// Paged user search ordered by login name. The count and page queries share the same
        /// filter.
        /// </summary>
        public SuchErgebnisModel<ErfasserSucheZeilenModel> GetErfasser(SuchModel model)
        {
            // For example, ZeilenProSeite 25 and AnzeigeSeite 1 give "limit 25 offset 0".
            var sLimitoffset = $" limit {model.ZeilenProSeite} offset {model.ZeilenProSeite * (model.AnzeigeSeite - 1)}";

            var result = new SuchErgebnisModel<ErfasserSucheZeilenModel>();
            #region Anzahl ermitteln

            var filter = GetErfasserFilterSql(model);

            var cmdReadCnt = new NpgsqlCommand("select count(*)::integer from erfasser e " 
                + "where 1 = 1 " + filter, _connection);
            try
            {
                result.AnzahlGefilterteZeilen = (int)(cmdReadCnt.ExecuteScalar() ?? 0);
            }
            finally
            {
                cmdReadCnt.Dispose();
            }
            #endregion AnzahlErmittlung

            // No matches means the page query is skipped and Zeilen stays empty.
            if (result.AnzahlGefilterteZeilen <= 0) return result;
            {
                var sql = "select e.* from erfasser e where 1 = 1 " + filter +
                    " order by e.benutzer " +
                    sLimitoffset;
                var command = new NpgsqlCommand(sql, _connection);
                try
                {
                    var reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            var zeile = new ErfasserSucheZeilenModel
                            {
                                Id = reader.GetStringValue("id"),
                                Name = reader.GetStringValue("name"),
                                Benutzer = reader.GetStringValue("benutzer"),
                                Gesperrt = reader.GetIntValue("gesperrt")
                            };

                            result.Zeilen.Add(zeile);
                        }

                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                finally
                {
                    command.Dispose();
                }
            }

            return result;
        }
        #endregion
        #region Operateure
        /// <summary>
        /// Operator filters over alias o, each matching by prefix because '%' is appended. Unknown
        /// keys give "".
        /// </summary>
        private string GetOperateurFilterSqlForField(string filterName, string filterWert)
        {
            var s = "";
            switch (filterName)
            {
                case "optTitle":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = "and (lower(o.titel) like '" + tmpWert + "%') ";
                        break;
                    }

                case "optFirstName":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = "and (lower(o.vorname) like '" + tmpWert + "%') ";
                        break;
                    }

                case "optLastName":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = "and (lower(o.nachname) like '" + tmpWert + "%') ";
                        break;
                    }
            }

            return s;
        }
        /// <summary>
        /// Combines up to three operator filter pairs; pairs with blank values are skipped.
        /// </summary>
        private string GetOperateurFilterSql(SuchModel model)
        {
            var sb = new StringBuilder("");

            if (!String.IsNullOrEmpty(model.SuchWert1?.Trim()))
            {
                sb.Append(GetOperateurFilterSqlForField(model.SuchFeld1, model.SuchWert1));
            }
            if (!String.IsNullOrEmpty(model.SuchWert2?.Trim()))
            {
                sb.Append(GetOperateurFilterSqlForField(model.SuchFeld2, model.SuchWert2));
            }
            if (!String.IsNullOrEmpty(model.SuchWert3?.Trim()))
            {
                sb.Append(GetOperateurFilterSqlForField(model.SuchFeld3, model.SuchWert3));
            }

            return sb.ToString();
        }
        /// <summary>
        /// Paged operator search ordered by last name, using the same filter for the count and page
        /// queries.
        /// </summary>
        public SuchErgebnisModel<OperateurSucheZeilenModel> GetOperateure(SuchModel model)
        {
            var sLimitoffset = $" limit {model.ZeilenProSeite} offset {model.ZeilenProSeite * (model.AnzeigeSeite - 1)}";

            var result = new SuchErgebnisModel<OperateurSucheZeilenModel>();
            #region Anzahl ermitteln

            var filter = GetOperateurFilterSql(model);

            var cmdReadCnt = new NpgsqlCommand("select count(*)::integer from operateur o "
                + "where 1 = 1 " + filter, _connection);
            try
            {
                result.AnzahlGefilterteZeilen = (int)(cmdReadCnt.ExecuteScalar() ?? 0);
            }
            finally
            {
                cmdReadCnt.Dispose();
            }
            #endregion AnzahlErmittlung

            // Returns the zero count without running the page query.
            if (result.AnzahlGefilterteZeilen <= 0) return result;
            {
                var sql = "select o.* from operateur o where 1 = 1 " + filter +
                    " order by o.nachname " +
                    sLimitoffset;
                var command = new NpgsqlCommand(sql, _connection);
                try
                {
                    var reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            var zeile = new OperateurSucheZeilenModel
                            {
                                Id = reader.GetStringValue("id"),
                                Titel = reader.GetStringValue("titel"),
                                Vorname = reader.GetStringValue("vorname"),
                                Nachname = reader.GetStringValue("nachname")
                            };

                            result.Zeilen.Add(zeile);
                        }

                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                finally
                {
                    command.Dispose();
                }
            }

            return result;
        }
        #endregion Operateure

        #region Widerruf
        /// <summary>
        /// Filters over alias w for eprd_widerruf and alias e for erfasser. Here optErfasser
        /// matches the login (e.benutzer), whereas the case search matches e.name.
        /// </summary>
        private string GetWiderrufFilterSqlForField(string filterName, string filterWert)
        {
            var s = "";
            switch (filterName)
            {
                case "optPatVersNr":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = " and lower(w.vnrpat) like '" + tmpWert + "' ";
                        break;
                    }

                case "optPatKK":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%'));
                        s = " and w.kkpat like '" + tmpWert + "' ";
                        break;
                    }

                case "optErstelltAm":
                    {
                        s = GetDateTimeFilter("w.erstelltam", filterWert);
                        break;
                    }

                case "optGebDatum":
                    {
                        s = GetDateFilter("w.gebdatumpat", filterWert);
                        break;
                    }

                case "optGeschlecht":
                    {
                        var filterWert2 = EscapeSqlLiteral(filterWert.ToUpper().Replace('M', '1').Replace('W', '2'));
                        // Same M→1, W→2 mapping as in the case filter, matched with like.
                        s = " and w.geschlecht_code like '" + filterWert2 + "' ";
                        break;
                    }

                case "optErfasser":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = " and lower(e.benutzer) like '" + tmpWert + "' ";
                        break;
                    }

                case "optEWReg":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert);
                        // Exact equality with the quoted value. The next three cases follow the
                        // same rule.
                        s = " and w.ewreg = '" + tmpWert + "' ";
                        break;
                    }

                case "optEWSpei":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert);
                        s = " and w.ewspei = '" + tmpWert + "' ";
                        break;
                    }

                case "optEWFrueh":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert);
                        s = " and w.ewfrueh = '" + tmpWert + "' ";
                        break;
                    }

                case "optEWKhAw":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert);
                        s = " and w.ewkhaw = '" + tmpWert + "' ";
                        break;
                    }
            }

            return s;
        }
        /// <summary>
        /// Combines up to three pairs with the Widerruf field mapping; pairs with blank values are
        /// skipped.
        /// </summary>
        private string GetWiderrufFilterSql(SuchModel model)
        {
            var sb = new StringBuilder("");

            if (!String.IsNullOrEmpty(model.SuchWert1?.Trim()))
            {
                sb.Append(GetWiderrufFilterSqlForField(model.SuchFeld1, model.SuchWert1));
            }
            if (!String.IsNullOrEmpty(model.SuchWert2?.Trim()))
            {
                sb.Append(GetWiderrufFilterSqlForField(model.SuchFeld2, model.SuchWert2));
            }
            if (!String.IsNullOrEmpty(model.SuchWert3?.Trim()))
            {
                sb.Append(GetWiderrufFilterSqlForField(model.SuchFeld3, model.SuchWert3));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Paged search over eprd_widerruf. The inner join to erfasser leaves out rows whose
        /// fk_erfasser has no user, in both the count and the page.
        /// </summary>
        public SuchErgebnisModel<WiderrufSucheZeilenModel> GetWiderrufe(SuchModel model, string statusFilter)
        {
            var sLimitoffset = $" limit {model.ZeilenProSeite} offset {model.ZeilenProSeite * (model.AnzeigeSeite - 1)}";

            var result = new SuchErgebnisModel<WiderrufSucheZeilenModel>();
            #region Anzahl ermitteln

            // As in GetFaelle, statusFilter must be a ready-made parenthesised list.
            var filter = " and w.status in " + statusFilter + " " + GetWiderrufFilterSql(model);

            var cmdReadCnt = new NpgsqlCommand("select count(*)::integer from eprd_widerruf w join erfasser e on (e.id = w.fk_erfasser) where 1=1 " + filter, _connection);
            try
            {
                result.AnzahlGefilterteZeilen = (int)(cmdReadCnt.ExecuteScalar() ?? 0);
            }
            finally
            {
                cmdReadCnt.Dispose();
            }
            #endregion AnzahlErmittlung

            if (result.AnzahlGefilterteZeilen <= 0) return result;
            {
                // Newest first; the user's login is returned as benutzer for the Erfasser column.
                var sql = "select w.*, e.benutzer from eprd_widerruf w join erfasser e on (e.id = w.fk_erfasser) where 1=1 " + filter +
                                " order by w.erstelltam desc" +
                                sLimitoffset;
                var command = new NpgsqlCommand(sql, _connection);
                try
                {
                    var reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            var zeile = new WiderrufSucheZeilenModel
                            {
                                Id = reader.GetStringValue("id"),
                                Status = reader.GetIntValue("status"),
                                ErstelltAm = reader.GetDateTimeValue("erstelltam"),
                                KKPat = reader.GetStringValue("kkpat"),
                                VNrPat = reader.GetStringValue("vnrpat"),
                                GebDatumPat = reader.GetDateTimeValue("gebdatumpat"),
                                Geschlecht_Code = reader.GetStringValue("geschlecht_code"),
                                EWReg = reader.GetIntValue("ewreg"),
                                EWFrueh = reader.GetIntValue("ewfrueh"),
                                EWSpei = reader.GetIntValue("ewspei"),
                                EWKhAw = reader.GetIntValue("ewkhaw"),
                                Erfasser = reader.GetStringValue("benutzer")
                            };

                            result.Zeilen.Add(zeile);
                        }

                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                finally
                {
                    command.Dispose();
                }
            }

            return result;
        }
        #endregion Widerruf

        #region Selbstauskunft
        /// <summary>
        /// Filters over alias s for eprd_selbstauskunft and alias e for erfasser. Unknown keys give
        /// "", and '*' becomes '%' where it is replaced.
        /// </summary>
        private string GetSelbstauskunftFilterSqlForField(string filterName, string filterWert)
        {
            var s = "";
            switch (filterName)
            {
                case "optNamePat":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = " and lower(s.namepat) like '" + tmpWert + "' ";
                        break;
                    }

                case "optPatVersNr":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = " and lower(s.vnrpat) like '" + tmpWert + "' ";
                        break;
                    }

                case "optPatKK":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%'));
                        // No lowercasing here, so this match is case-sensitive.
                        s = " and s.kkpat like '" + tmpWert + "' ";
                        break;
                    }

                case "optErstelltAm":
                    {
                        s = GetDateTimeFilter("s.erstelltam", filterWert);
                        break;
                    }

                case "optGebDatum":
                    {
                        s = GetDateFilter("s.gebdatumpat", filterWert);
                        break;
                    }

                case "optGeschlecht":
                    {
                        var filterWert2 = EscapeSqlLiteral(filterWert.ToUpper().Replace('M', '1').Replace('W', '2'));
                        s = " and s.geschlecht_code like '" + filterWert2 + "' ";
                        break;
                    }

                case "optAuftragsNr":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = " and lower(s.auftragsnummer) like '" + tmpWert + "' ";
                        break;
                    }

                case "optErfasser":
                    {
                        var tmpWert = EscapeSqlLiteral(filterWert.Replace('*', '%').ToLower());
                        s = " and lower(e.benutzer) like '" + tmpWert + "' ";
                        break;
                    }
            }

            return s;
        }
        /// <summary>
        /// Combines up to three pairs with the Selbstauskunft field mapping; pairs with blank
        /// values are skipped.
        /// </summary>
        private string GetSelbstauskunftFilterSql(SuchModel model)
        {
            var sb = new StringBuilder("");

            if (!String.IsNullOrEmpty(model.SuchWert1?.Trim()))
            {
                sb.Append(GetSelbstauskunftFilterSqlForField(model.SuchFeld1, model.SuchWert1));
            }
            if (!String.IsNullOrEmpty(model.SuchWert2?.Trim()))
            {
                sb.Append(GetSelbstauskunftFilterSqlForField(model.SuchFeld2, model.SuchWert2));
            }
            if (!String.IsNullOrEmpty(model.SuchWert3?.Trim()))
            {
                sb.Append(GetSelbstauskunftFilterSqlForField(model.SuchFeld3, model.SuchWert3));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Paged search over eprd_selbstauskunft, using the same count-first pattern and
        /// statusFilter rule as GetWiderrufe.
        /// </summary>
        public SuchErgebnisModel<SelbstauskunftSucheZeilenModel> GetSelbstAuskuenfte(SuchModel model, string statusFilter)
        {
            var sLimitoffset = $" limit {model.ZeilenProSeite} offset {model.ZeilenProSeite * (model.AnzeigeSeite - 1)}";

            var result = new SuchErgebnisModel<SelbstauskunftSucheZeilenModel>();
            #region Anzahl ermitteln

            var filter = " and s.status in " + statusFilter + " " + GetSelbstauskunftFilterSql(model);

            var cmdReadCnt = new NpgsqlCommand("select count(*)::integer from eprd_selbstauskunft s join erfasser e on (e.id = s.fk_erfasser) where 1=1 " + filter, _connection);
            try
            {
                result.AnzahlGefilterteZeilen = (int)(cmdReadCnt.ExecuteScalar() ?? 0);
            }
            finally
            {
                cmdReadCnt.Dispose();
            }
            #endregion AnzahlErmittlung

            // A zero count returns before the page query.
            if (result.AnzahlGefilterteZeilen <= 0) return result;
            {
                var sql = "select s.*, e.benutzer from eprd_selbstauskunft s join erfasser e on (e.id = s.fk_erfasser) where 1=1 " + filter +
                    " order by s.erstelltam desc" +
                    sLimitoffset;
                var command = new NpgsqlCommand(sql, _connection);
                try
                {
                    var reader = command.ExecuteReader();
                    try
                    {
                        while (reader.Read())
                        {
                            // Id is read as an integer here, while the other search rows read it
                            // as a string.
                            var zeile = new SelbstauskunftSucheZeilenModel
                            {
                                Id = reader.GetIntValue("id"),
                                Status = reader.GetIntValue("status"),
                                ErstelltAm = reader.GetDateTimeValue("erstelltam"),
                                NamePat = reader.GetStringValue("namepat"),
                                VNrPat = reader.GetStringValue("vnrpat"),
                                GebDatumPat = reader.GetDateTimeValue("gebdatumpat"),
                                Geschlecht_Code = reader.GetStringValue("geschlecht_code"),
                                AuftrangsNr = reader.GetStringValue("auftragsnummer"),
                                Erfasser = reader.GetStringValue("benutzer")
                            };

                            result.Zeilen.Add(zeile);
                        }

                    }
                    finally
                    {
                        reader.Close();
                    }
                }
                finally
                {
                    command.Dispose();
                }
            }

            return result;
        }
        #endregion Selbstauskunft
    }
}
