/*
 * Maps a user record from the erfasser table with its role assignments in erfasser_rolle, and
 * creates, reads, updates and deletes it, checks whether it is in use and locks it. Each method
 * opens its own EprdEditDBHandler and closes it in finally. Create and Update write the user row
 * and replace its roles in one transaction, rolling back and rethrowing inside so that the outer
 * catch records the error. Read fills the object by user name or by Id and loads role codes with
 * their names. Passwords are stored as the output of CipherFunctions.ComputeSaltedMD5Hash, and
 * Read puts that stored value into Passwort.
 */
using EPRDCommon.WPF.Interfaces;
using EprdEditDBRepository.Extensions;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using elrevio;

namespace EprdEditDBRepository.Models
{
    /// <summary>
    /// A role assignment: Code is what gets stored in erfasser_rolle, and Bezeichnung is filled
    /// only by ErfasserModel.Read from a joined table.
    /// </summary>
    public class RolleModel
    {
        public string Code { get; set; }
        public string Bezeichnung { get; set; }
    }

    public class ErfasserModel : ICrud
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Benutzer { get; set; }
        /// <summary>
        /// Holds plain text before Create or Update, but the stored hash after Read; Update depends
        /// on telling the two apart.
        /// </summary>
        public string Passwort { get; set; }
        /// <summary>
        /// Lock flag as an int; Sperren sets it to 1 in the database.
        /// </summary>
        public int    Gesperrt { get; set; }

        public string LastErrorMessage {get; set;}
        public string LastErrorMessageDetails { get; set; }
        /// <summary>
        /// Read replaces its contents; Create and Update write one erfasser_rolle row per entry,
        /// using only Code.
        /// </summary>
        public List<RolleModel> Rollen { get; } = new List<RolleModel>(); 

        /// <summary>
        /// Returns the row count of the erfasser insert or -1. On failure the inner catch rolls
        /// back and rethrows, and the outer catch turns the exception into LastErrorMessage and -1.
        /// </summary>
        public int Create()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();
            try
            {
                int iRetValue;
                using (NpgsqlTransaction dbTransaction = oHandler.Connection.BeginTransaction())
                {
                    try
                    {
                        using (var cmd = new NpgsqlCommand("insert into erfasser(id, name, benutzer, passwort, gesperrt) " +
                                                      "values (@id, @name, @benutzer, @passwort, @gesperrt)",oHandler.Connection, dbTransaction))
                        {
                            cmd.Parameters.AddWithValue("@id", Id);
                            cmd.Parameters.AddWithValue("@name", Name);
                            cmd.Parameters.AddWithValue("@benutzer", Benutzer);
                            // Only the hash of Passwort is stored, never the text as given.
                            cmd.Parameters.AddWithValue("@passwort", elrevio.CipherFunctions.ComputeSaltedMD5Hash(Passwort));
                            cmd.Parameters.AddWithValue("@gesperrt", Gesperrt);
                            iRetValue = cmd.ExecuteNonQuery();
                        }

                        foreach (RolleModel rolle in Rollen)
                        {
                            using (var cmd = new NpgsqlCommand("insert into erfasser_rolle (id, fk_erfasser, erfasser_rolle_code) " +
                                                               "values (@id, @fk_erfasser, @erfasser_rolle_code)", oHandler.Connection, dbTransaction))
                            {
                                // Each role row gets a fresh GUID string as key, so a role listed
                                // twice gives two rows.
                                cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                                cmd.Parameters.AddWithValue("@fk_erfasser", Id);
                                cmd.Parameters.AddWithValue("@erfasser_rolle_code", rolle.Code);

                                cmd.ExecuteNonQuery();
                            }
                        }

                        dbTransaction.Commit();
                    }
                    catch
                    {
                        dbTransaction.Rollback();
                        throw;
                    }
                }
                
                return iRetValue;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                oHandler.CloseDB(true);
            }

        }
        /// <summary>
        /// Returns 1 when a user is found, 0 when not, -1 on error. A non-empty Benutzer takes
        /// precedence over Id, so to read by Id Benutzer must be null or empty; after a hit every
        /// field, Id included, is overwritten from the row.
        /// </summary>
        public int Read()
        {
            int iRetValue = 0;
            EprdEditDBHandler oHandler = new EprdEditDBHandler(); 
            
            oHandler.OpenDB();
            try
            {
                string sQuery = "select * from erfasser where id = @id";

                if (!string.IsNullOrEmpty(Benutzer))
                {
                    // Both sides are lower-cased, so a lookup for Admin finds a row stored as
                    // admin.
                    sQuery = "select * from erfasser where lower(benutzer) = lower(@benutzer)";
                }

                using (var cmd = new NpgsqlCommand(sQuery, oHandler.Connection))
                {
                    // Must test the same condition as the query choice above, or the command would
                    // name a parameter that is never supplied.
                    if (!string.IsNullOrEmpty(Benutzer))
                    {
                        cmd.Parameters.AddWithValue("@benutzer", Benutzer);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@id", Id);
                    }

                    using (var rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            Id        = rd.GetStringValue("id");
                            Name      = rd.GetStringValue("name");
                            Benutzer  = rd.GetStringValue("benutzer");
                            Passwort  = rd.GetStringValue("passwort");
                            Gesperrt  = rd.GetIntValue("gesperrt");
                            iRetValue = 1;
                        }
                        rd.Close();
                    }
                }


                if (iRetValue == 1)
                {
                    // The left outer join keeps every role of the user even when no
                    // schluessel_wert row matches its code; Bezeichnung is then read from a null
                    // column.
                    using (var cmd = new NpgsqlCommand("select e.*, w.bezeichnung from erfasser_rolle e left outer join schluessel_wert w on(fk_schluessel = 2 and code = e.erfasser_rolle_code) where e.fk_erfasser = @id", oHandler.Connection))
                    {
                        cmd.Parameters.AddWithValue("@id", Id);

                        using (var rd = cmd.ExecuteReader())
                        {
                            // Cleared after the role query has executed, so a failure there leaves
                            // the earlier list unchanged.
                            Rollen.Clear();
                            while (rd.Read())
                            {
                                var rolle = new RolleModel();
                                rolle.Code = rd.GetStringValue("erfasser_rolle_code");
                                rolle.Bezeichnung = rd.GetStringValue("bezeichnung");
                                Rollen.Add(rolle);
                            }
                        }    
                    }
                }

                return iRetValue;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                oHandler.CloseDB(true);
            }
        }
        /// <summary>
        /// Returns the row count of the name, user and lock update (0 when no user has this Id) or
        /// -1 after rollback. Passwort is handled by a separate statement, and roles are replaced
        /// by delete and reinsert, all in one transaction.
        /// </summary>
        public int Update()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();

            try
            {
                int iRetValue;
                using (NpgsqlTransaction dbTransaction = oHandler.Connection.BeginTransaction())
                {
                    try
                    {
                        using (var cmd = new NpgsqlCommand("update erfasser set name = @name, benutzer = @benutzer, gesperrt = @gesperrt where id = @id", oHandler.Connection, dbTransaction))
                        {
                            cmd.Parameters.AddWithValue("@name", Name);
                            cmd.Parameters.AddWithValue("@benutzer", Benutzer);
                            cmd.Parameters.AddWithValue("@gesperrt", Gesperrt);
                            cmd.Parameters.AddWithValue("@id", Id);
                            iRetValue = cmd.ExecuteNonQuery();
                        }
                       
                        // A null or empty Passwort leaves the stored hash unchanged.
                        if (!String.IsNullOrEmpty(Passwort))
                        {
                            // ein mit Read gelesener Hash wird nicht noch einmal gehasht
                            using (var cmd = new NpgsqlCommand("update erfasser set passwort = @passwort where id = @id and passwort is distinct from @gelesen", oHandler.Connection, dbTransaction))
                            {
                                cmd.Parameters.AddWithValue("@passwort", elrevio.CipherFunctions.ComputeSaltedMD5Hash(Passwort));
                                cmd.Parameters.AddWithValue("@id", Id);
                                // The stored value is compared with Passwort as given: after Read
                                // they are equal, no row matches and nothing changes; a new plain
                                // text differs, so its hash is written. Example: the caller reads
                                // a user, changes only Name and calls Update, and the password
                                // stays as it was.
                                cmd.Parameters.AddWithValue("@gelesen", Passwort);
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // All role rows are removed first, so the table ends with exactly the
                        // entries in Rollen; an empty list leaves the user with no roles.
                        using (var cmd = new NpgsqlCommand("delete from erfasser_rolle where fk_erfasser = @fk_erfasser", oHandler.Connection, dbTransaction))
                        {
                            cmd.Parameters.AddWithValue("@fk_erfasser", Id);
                            cmd.ExecuteNonQuery();
                        }   

                        foreach (RolleModel rolle in Rollen)
                        {
                            using (var cmd = new NpgsqlCommand("insert into erfasser_rolle (id, fk_erfasser, erfasser_rolle_code) " +
                                                               "values (@id, @fk_erfasser, @erfasser_rolle_code)", oHandler.Connection, dbTransaction))
                            {
                                cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                                cmd.Parameters.AddWithValue("@fk_erfasser", Id);
                                cmd.Parameters.AddWithValue("@erfasser_rolle_code", rolle.Code);
                                cmd.ExecuteNonQuery();
                            }
                        }

                        dbTransaction.Commit();
                    }
                    catch
                    {
                        dbTransaction.Rollback();
                        throw;
                    }
                }

                return iRetValue;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                oHandler.CloseDB(true);
            }
        }
        /// <summary>
        /// Deletes only the erfasser row by Id, without a transaction; returns the affected row
        /// count (0 when none matched) or -1 on error.
        /// </summary>
        public int Delete()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();

            try
            {
                int iRetValue;
                using (NpgsqlCommand cmd = new NpgsqlCommand("delete from erfasser where id = @id",oHandler.Connection))
                {
                    cmd.Parameters.AddWithValue("@id", Id);
                    iRetValue = cmd.ExecuteNonQuery();
                }
                return iRetValue;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                oHandler.CloseDB(true);
            }
        }
        /// <summary>
        /// Reports whether any row in the four listed tables refers to this user through
        /// fk_erfasser. Unlike the other methods it has no catch, so database errors reach the
        /// caller, though the handler is still closed.
        /// </summary>
        public bool IstInVerwendung()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();

            try
            {
                int iDsCount = 0;
                // The ::integer cast makes count(*) come back as int instead of bigint, which the
                // (int) unboxing below needs.
                string[] sCommands = new string[] {"select count(*)::integer from eprd_fall where fk_erfasser = @fk_erfasser",
                                                   "select count(*)::integer from eprd_gelenkstatus where fk_erfasser = @fk_erfasser",
                                                   "select count(*)::integer from eprd_selbstauskunft where fk_erfasser = @fk_erfasser",
                                                   "select count(*)::integer from eprd_widerruf where fk_erfasser = @fk_erfasser"};

                for (int i = 0; i < sCommands.Length; i++)
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand(sCommands[i], oHandler.Connection))
                    {
                        cmd.Parameters.AddWithValue("@fk_erfasser", Id);
                        // Counts are summed over all four tables; for example 2 cases plus 1 joint
                        // status gives 3, and any total above zero means in use.
                        iDsCount += (int)(cmd.ExecuteScalar() ?? 0);
                    }
                }
                return iDsCount > 0;
            }
            finally
            {
                oHandler.CloseDB(true);
            }
        }
        /// <summary>
        /// Sets the lock flag in the database only; the Gesperrt property is not changed. Returns 0
        /// on success, not a row count as the CRUD methods do, and -1 when no row has this Id or on
        /// error.
        /// </summary>
        public int Sperren()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();

            try
            {
                using (var cmd = new NpgsqlCommand("update erfasser set gesperrt = 1 where id = @id", oHandler.Connection))
                {
                   cmd.Parameters.AddWithValue("@id", Id);

                    if (cmd.ExecuteNonQuery() < 1)
                    {
                        LastErrorMessage = "Es wurde kein Benutzer gesperrt.";
                        return -1;
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                oHandler.CloseDB(true);
            }
        }
    }
}
