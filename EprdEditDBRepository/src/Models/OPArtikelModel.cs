/*
 * Writes one operation article to eprd_op_artikel and loads it back by Id. Both methods use the
 * handler in DbHandler when one was assigned, otherwise they create their own. Neither throws: a
 * failure returns -1 and leaves the exception's message and inner message in LastErrorMessage and
 * LastErrorMessageDetails. OperationModel.Create assigns its own handler here before calling
 * Create, so the article insert runs on that handler's connection and active transaction together
 * with the operation row. Id must be set before either call, because both use it as the row key.
 */
using EprdEditDBRepository.Extensions;
using EprdEditDBRepository.Shared;
using EPRDCommon.WPF.Interfaces;
using Npgsql;
using System;

namespace EprdEditDBRepository.Models
{
    public partial class OPArtikelModel : ICrud, IDbHandler
    {
        public string Id { get; set; }
        public string FkEprdOperation { get; set; }
        public int LfdNr { get; set; }
        public string ArtikelNr { get; set; }
        public string ArtikelTyp_Code { get; set; }
        public string Hersteller_Code { get; set; }
        public string Bezeichnung { get; set; }
        public string Charge { get; set; }
        public decimal Menge { get; set; }
        public string Einheit_Code { get; set; }
        public string SerienNr { get; set; }

        /// <summary>
        /// Set only on failure and never cleared on success, so a value here may come from an
        /// earlier failed call.
        /// </summary>
        public string LastErrorMessage { get; set; }

        public string LastErrorMessageDetails { get; set; }

        /// <summary>
        /// Returns 0 after a committed insert and -1 on any failure, including a failure to open
        /// the database, since OpenDB sits inside the outer try.
        /// </summary>
        public int Create()
        {
            EprdEditDBHandler handler = DbHandler != null ? DbHandler : new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                int ret = 0;

                // The insert runs inside a transaction; an error in the inner block rolls it back
                // and is rethrown to the outer catch, which turns it into -1.
                handler.StartTransaction();

                try
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand("insert into eprd_op_artikel (id, fk_eprd_operation, lfdnr, artikelnr, artikeltyp_code, hersteller_code, bezeichnung, charge, menge, einheit_code, seriennr) " +
                                        "values (@id, @fk_eprd_operation, @lfdnr, @artikelnr, @artikeltyp_code, @hersteller_code, @bezeichnung, @charge, @menge, @einheit_code, @seriennr)", handler.Connection, handler.ActiveTransaction))
                    {
                        cmd.Parameters.AddWithValue("id", Id);
                        cmd.Parameters.AddWithValue("fk_eprd_operation", FkEprdOperation);
                        cmd.Parameters.AddWithValue("lfdnr", LfdNr);
                        cmd.Parameters.AddWithValue("artikelnr", ArtikelNr);
                        cmd.Parameters.AddWithValue("artikeltyp_code", ArtikelTyp_Code);
                        cmd.Parameters.AddWithValue("hersteller_code", Hersteller_Code);
                        cmd.Parameters.AddWithValue("bezeichnung", Bezeichnung);
                        cmd.Parameters.AddWithNullableValue("charge", Charge);
                        cmd.Parameters.AddWithValue("menge", Menge);
                        cmd.Parameters.AddWithValue("einheit_code", Einheit_Code);
                        cmd.Parameters.AddWithNullableValue("seriennr", SerienNr);

                        cmd.ExecuteNonQuery();
                    }

                    handler.CommitTransaction();
                }
                catch (Exception)
                {
                    handler.RollbackTransaction();
                    throw;
                }
                finally
                {
                    // CloseTransaction runs after both commit and rollback, before the outer
                    // finally closes the connection.
                    handler.CloseTransaction();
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
                // Runs even when DbHandler was supplied by a caller such as OperationModel.Create,
                // so a shared handler receives CloseDB(true) once per article.
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Reads the row with this Id. Returns 1 when found, 0 when not, -1 on an error.
        /// </summary>
        public int Read()
        {
            EprdEditDBHandler handler = DbHandler != null ? DbHandler : new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                int ret = 0;

                // Passes the handler's ActiveTransaction as Create does, so on a shared handler
                // the query runs within whatever transaction that handler holds.
                using (NpgsqlCommand cmd = new NpgsqlCommand("select * from eprd_op_artikel where id = @id", handler.Connection, handler.ActiveTransaction))
                {
                    cmd.Parameters.AddWithValue("id", Id);
                    using (NpgsqlDataReader rd = cmd.ExecuteReader())
                    {
                        // Only the first matching row is used; when none exists the properties
                        // keep their current values and the method returns 0.
                        if (rd.Read())
                        {
                            FkEprdOperation = rd.GetStringValue("fk_eprd_operation");
                            LfdNr = rd.GetIntValue("lfdnr");
                            ArtikelNr = rd.GetStringValue("artikelnr");
                            ArtikelTyp_Code = rd.GetStringValue("artikeltyp_code");
                            Hersteller_Code = rd.GetStringValue("hersteller_code");
                            Bezeichnung = rd.GetStringValue("bezeichnung");
                            Charge = rd.GetStringValue("charge");
                            Menge = rd.GetDecimalValue("menge");
                            Einheit_Code = rd.GetStringValue("einheit_code");
                            SerienNr = rd.GetStringValue("seriennr");

                            ret = 1;
                        }
                        rd.Close();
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
        /// When set, Create and Read use this handler instead of creating one;
        /// OperationModel.Create assigns it for each of its articles.
        /// </summary>
        public EprdEditDBHandler DbHandler { get; set; }
    }
}
