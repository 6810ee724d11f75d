/*
 * Maps one row of the artikel table and its artikel_ident rows onto an object, and creates, reads,
 * updates and deletes them in PostgreSQL through Npgsql. Each method opens its own
 * EprdEditDBHandler, works on its Connection and closes it in finally, so no connection is shared
 * between calls. Create and Update write the article row and the Idents list in one transaction,
 * Read fills the properties and Idents from the row whose id equals Id, and Delete removes the
 * article row by Id. Failures are not thrown: they set LastErrorMessage and
 * LastErrorMessageDetails, and the method returns -1.
 */
using System.Collections.Generic;
using System;
using Npgsql;
using EPRDCommon.WPF.Interfaces;
using EprdEditDBRepository.Extensions;
using elrevio;

namespace EprdEditDBRepository.Models
{
    public class ArtikelModel : ICrud
    {
        /// <summary>
        /// Primary key; every statement in this class selects or writes by it, so it must be set
        /// before any call.
        /// </summary>
        public string Id { get; set; }
        public string ArtikelTyp_Code { get; set; }
        public string Hersteller_Code { get; set; }
        public string Bezeichnung { get; set; }

        /// <summary>
        /// Set only when a method fails; a later successful call does not clear it, so read it only
        /// after a -1 return.
        /// </summary>
        public string LastErrorMessage { get; set; }
        public string LastErrorMessageDetails { get; set; }

        /// <summary>
        /// Create and Update write its contents and Read replaces them; the ArtikelIdentModel Id
        /// and FkArtikel values are not used when writing, because fk_artikel always comes from
        /// this Id.
        /// </summary>
        public List<ArtikelIdentModel> Idents { get; } = new List<ArtikelIdentModel>();

        /// <summary>
        /// Returns the row count of the artikel insert (1 on success) or -1. The article row and
        /// every ident row are written in one transaction, so on any failure none of them stays in
        /// the tables.
        /// </summary>
        public int Create()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            // OpenDB runs before the try, so an exception from opening reaches the caller instead
            // of becoming -1.
            oHandler.OpenDB();
            try
            {
                int iRetValue = 0;

                using (NpgsqlTransaction dbTransaction = oHandler.Connection.BeginTransaction())
                {
                    try
                    {
                        using (NpgsqlCommand cmd = new NpgsqlCommand("insert into artikel (id, arttyp_code, hersteller_code, bezeichnung) " +
                                                                     "values (@id, @arttyp_code, @hersteller_code, @bezeichnung)", oHandler.Connection, dbTransaction))
                        {
                            cmd.Parameters.AddWithValue("@id", Id);
                            cmd.Parameters.AddWithNullableValue("@arttyp_code", ArtikelTyp_Code);
                            cmd.Parameters.AddWithNullableValue("@hersteller_code", Hersteller_Code);
                            cmd.Parameters.AddWithNullableValue("@bezeichnung", Bezeichnung);

                            iRetValue = cmd.ExecuteNonQuery();
                        }

                        // One command is reused for all idents; clearing Parameters on each pass
                        // keeps it from collecting duplicate parameter names. The id column is not
                        // listed, so no ident id is sent.
                        using (var cmd = new NpgsqlCommand("insert into artikel_ident (fk_artikel, ident, is_prim) " +
                                                           "values (@fk_artikel, @ident, @is_prim)", oHandler.Connection, dbTransaction))
                        {
                            // With an empty Idents list no ident rows are written and the article
                            // is still committed.
                            foreach (ArtikelIdentModel ident in Idents)
                            {
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@fk_artikel", Id);
                                cmd.Parameters.AddWithValue("@ident", ident.Ident);
                                cmd.Parameters.AddWithValue("@is_prim", ident.IsPrim);

                                cmd.ExecuteNonQuery();
                            }
                        }

                        dbTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Statement failures land here with a fixed message and the full exception
                        // text; the outer catch only sees errors raised outside this block, such
                        // as from BeginTransaction or Rollback.
                        LastErrorMessage = "Fehler beim Anlegen eines internen Artikels.";
                        LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                        dbTransaction.Rollback();
                        return -1;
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
        /// Returns 1 and overwrites the properties and Idents when a row with this Id exists, 0
        /// when none exists (properties and Idents then stay as they were), and -1 on error.
        /// </summary>
        public int Read()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();

            try
            {
                int iRetValue = 0;

                using (NpgsqlCommand cmd = new NpgsqlCommand("select * from artikel where id = @id ", oHandler.Connection))
                {
                    cmd.Parameters.AddWithValue("@id", Id);
                    using (NpgsqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            Id = rd.GetStringValue("id");
                            Hersteller_Code = rd.GetStringValue("hersteller_code");
                            ArtikelTyp_Code = rd.GetStringValue("arttyp_code");
                            Bezeichnung = rd.GetStringValue("bezeichnung");

                            iRetValue = 1;
                        }
                        rd.Close();
                    }

                    // The ident query runs only after the article was found and its reader is
                    // closed, as an Npgsql connection allows one open reader at a time.
                    if (iRetValue == 1)
                    {
                        using (var cmd2 = new NpgsqlCommand("select * from artikel_ident where fk_artikel = @fk_artikel ", oHandler.Connection))
                        {
                            cmd2.Parameters.AddWithValue("@fk_artikel", Id);

                            using (NpgsqlDataReader rd = cmd2.ExecuteReader())
                            {
                                // Cleared only after the ident query has executed, so a failing
                                // query leaves the previous list in place.
                                Idents.Clear();
                                while (rd.Read())
                                {
                                    ArtikelIdentModel ident = new ArtikelIdentModel();
                                    ident.Id = rd.GetIntValue("id");
                                    ident.FkArtikel = rd.GetStringValue("fk_artikel");
                                    ident.Ident = rd.GetStringValue("ident");
                                    ident.IsPrim = rd.GetIntValue("is_prim");

                                    Idents.Add(ident);
                                }
                                rd.Close();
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
        /// Returns the row count of the artikel update, so 0 means no article has this Id; the
        /// ident rows are replaced in the same transaction either way, and -1 means the transaction
        /// was rolled back.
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
                        using (var cmd = new NpgsqlCommand("update artikel set arttyp_code=@arttyp_code, hersteller_code=@hersteller_code, bezeichnung=@bezeichnung where id=@id", oHandler.Connection, dbTransaction))
                        {
                            cmd.Parameters.AddWithNullableValue("@arttyp_code", ArtikelTyp_Code);
                            cmd.Parameters.AddWithNullableValue("@hersteller_code", Hersteller_Code);
                            cmd.Parameters.AddWithNullableValue("@bezeichnung", Bezeichnung);
                            cmd.Parameters.AddWithValue("@id", Id);
                            iRetValue = cmd.ExecuteNonQuery();

                        }

                        // Idents are replaced, not merged: all rows of the article are deleted and
                        // the list is inserted again. Example: three stored idents and a list of
                        // two leave exactly those two rows, inserted anew.
                        using (var cmd = new NpgsqlCommand("delete from artikel_ident where fk_artikel=@id", oHandler.Connection, dbTransaction))
                        {
                            cmd.Parameters.AddWithValue("@id", Id);
                            cmd.ExecuteNonQuery();
                        }

                        using (var cmd = new NpgsqlCommand("insert into artikel_ident (fk_artikel, ident, is_prim) values (@fk_artikel, @ident, @is_prim)", oHandler.Connection, dbTransaction))
                        {
                            foreach (ArtikelIdentModel ident in Idents)
                            {
                                cmd.Parameters.Clear();

                                cmd.Parameters.AddWithValue("@fk_artikel", Id);
                                cmd.Parameters.AddWithValue("@ident", ident.Ident);
                                cmd.Parameters.AddWithValue("@is_prim", ident.IsPrim);

                                cmd.ExecuteNonQuery();
                            }
                        }
                        dbTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        LastErrorMessage = "Fehler beim Anlegen eines internen Artikels.";
                        LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                        dbTransaction.Rollback();
                        return -1;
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
        /// Deletes only the artikel row by Id, without a transaction, and returns the affected row
        /// count: 1 when deleted, 0 when no row had this Id, -1 on error. No artikel_ident
        /// statement is issued here.
        /// </summary>
        public int Delete()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();

            try
            {
                int iRetValue;
                using (NpgsqlCommand cmd = new NpgsqlCommand("delete from artikel where id = @id", oHandler.Connection))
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
    }
}
