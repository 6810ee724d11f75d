/*
 * Inserts, loads, updates and deletes one surgeon row in the operateur table, keyed by Id. Each
 * method creates its own EprdEditDBHandler, runs a single command without a transaction and closes
 * the connection in finally. Success returns 0 and failure -1; the exception's message and inner
 * message are copied into LastErrorMessage and LastErrorMessageDetails rather than thrown. Titel,
 * Vorname and Nachname may be null and are then written as database NULL.
 */
using EprdEditDBRepository.Extensions;
using EPRDCommon.WPF.Interfaces;
using Npgsql;
using System;

namespace EprdEditDBRepository.Models
{
    public class OperateurModel : ICrud
    {
        public string Id { get; set; }
        public string Titel { get; set; }
        public string Vorname { get; set; }
        public string Nachname { get; set; }

        public string LastErrorMessage { get; set; }

        public string LastErrorMessageDetails { get; set; }

        public int Create()
        {
            // OpenDB is called before the try, here and in the other three methods. An exception
            // while opening therefore propagates to the caller instead of producing -1, and
            // CloseDB is not reached.
            EprdEditDBHandler handler = new EprdEditDBHandler();

            handler.OpenDB();

            try
            {
                int ret = 0;

                using (NpgsqlCommand cmd = new NpgsqlCommand("insert into operateur(id, titel, vorname, nachname) values (@id, @titel, @vorname, @nachname)", handler.Connection))
                {
                    cmd.Parameters.AddWithValue("@id", Id);
                    // The cast to object gives both sides of ?? the same type, so a null name
                    // becomes DBNull; Id has no such fallback and must be set.
                    cmd.Parameters.AddWithValue("@titel", Titel ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@vorname", Vorname ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@nachname", Nachname ?? (object)DBNull.Value);

                    cmd.ExecuteNonQuery();
                }

                return ret;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Returns 0 both when the row was found and when it was not; on a miss every property
        /// keeps its previous value, so the result cannot tell the two apart.
        /// </summary>
        public int Read()
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            handler.OpenDB();

            try
            {
                int ret = 0;

                using (NpgsqlCommand cmd = new NpgsqlCommand("select * from operateur where id = @id", handler.Connection))
                {
                    cmd.Parameters.AddWithValue("@id", Id);

                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Id is read back from the row, which leaves it as it was, since the
                            // query matched on it.
                            Id = reader.GetStringValue("id");
                            Titel = reader.GetStringValue("titel");
                            Vorname = reader.GetStringValue("vorname");
                            Nachname = reader.GetStringValue("nachname");
                        }
                    }
                }

                return ret;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Overwrites all three name columns with the current values, so a property left null
        /// clears its column. The affected row count is ignored, so an unknown Id still returns 0.
        /// </summary>
        public int Update()
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            handler.OpenDB();

            try
            {
                int ret = 0;

                using (NpgsqlCommand cmd = new NpgsqlCommand("update operateur set titel=@titel, vorname = @vorname, nachname = @nachname where id = @id", handler.Connection))
                {
                    cmd.Parameters.AddWithValue("@titel", Titel ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@vorname", Vorname ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@nachname", Nachname ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", Id);

                    cmd.ExecuteNonQuery();
                }

                return ret;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Unlike Update, this checks the affected row count: deleting an Id that has no row yields
        /// -1 with a fixed message.
        /// </summary>
        public int Delete()
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            handler.OpenDB();

            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("delete from operateur where id = @id", handler.Connection))
                {
                    cmd.Parameters.AddWithValue("@id", Id);
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        // Only LastErrorMessage is set on this path, so LastErrorMessageDetails
                        // may still hold text from an earlier failure.
                        LastErrorMessage = "Es wurden kein Datensatz gelöscht.";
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
                handler.CloseDB(true);
            }
        }
    }
}
