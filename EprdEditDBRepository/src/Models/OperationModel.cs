/*
 * Saves one operation of a case to eprd_operation together with its list of articles, all under
 * one transaction on one handler. Create inserts the operation row first, then hands its handler
 * to each OPArtikelModel in OPArtikel and calls that article's Create. An article returning a
 * negative result aborts the loop and leads to a rollback. Failures end in -1 with the messages in
 * LastErrorMessage and LastErrorMessageDetails. DbHandler lets a caller supply the handler;
 * otherwise Create opens its own.
 */
using System;
using System.Collections.Generic;
using EPRDCommon.WPF.Interfaces;
using Npgsql;
using System.Security.Policy;
using EprdEditDBRepository.Extensions;
using EprdEditDBRepository.Shared;

namespace EprdEditDBRepository.Models
{
    public partial class OperationModel : ICrud, IDbHandler
    {
        public string Id { get; set; }
        public string FkEprdFall { get; set; }
        public int OPNummer { get; set; }
        public DateTime OPDatum { get; set; }
        public string Gelenk_Code { get; set; }
        public string Seite_Code { get; set; }
        public string ArtEingriff_Code { get; set; }
        public string VorOP_Code { get; set; }
        public string Wechselgrund_Code { get; set; }
        public string Freitext { get; set; }
        public int? ZweiZeitWechsel { get; set; }
        public string Asa_Code { get; set; }
        public string WeiterbildungsEingriff_Code { get; set; }
        public string EndoCertEingriff_Code { get; set; }
        public string ArztTitel { get; set; }
        public string ArztVorname { get; set; }
        public string ArztNachname { get; set; }

        /// <summary>
        /// Filled by the caller before Create, and articles are written in list order. Outside code
        /// can change the list's contents but cannot replace the list itself.
        /// </summary>
        public List<OPArtikelModel> OPArtikel { get; private set; } = new List<OPArtikelModel>();

        public string LastErrorMessage { get; set; }

        public string LastErrorMessageDetails { get; set; }

        public int Create()
        {
            // Same handler choice as in OPArtikelModel: the supplied DbHandler when set, otherwise
            // a new one.
            EprdEditDBHandler handler = DbHandler != null ? DbHandler : new EprdEditDBHandler();
            try
            {
                handler.OpenDB();
                int ret = 0;

                handler.StartTransaction();

                try
                {
                    // The parameters are bound by name, so the order of the column list and of the
                    // AddWithValue calls below need not match.
                    using (NpgsqlCommand cmd = new NpgsqlCommand("insert into eprd_operation (id, fk_eprd_fall, opnummer, opdatum, gelenk_code, seite_code, arteingriff_code, vorop_code, wechselgrund_code, freitext, zweizeit_wechsel, arzt_titel, arzt_vorname, arzt_nachname, asa_code, weiterbildungseingriff_code, endocerteingriff_code) " +
                        "values (@id, @fk_eprd_fall, @opnummer, @opdatum, @gelenk_code, @seite_code, @arteingriff_code, @vorop_code, @wechselgrund_code, @freitext, @zweizeit_wechsel, @arzt_titel, @arzt_vorname, @arzt_nachname, @asa_code, @weiterbildungseingriff_code, @endocerteingriff_code)", handler.Connection, handler.ActiveTransaction))
                    {
                        cmd.Parameters.AddWithValue("id", Id);
                        cmd.Parameters.AddWithValue("fk_eprd_fall", FkEprdFall);
                        cmd.Parameters.AddWithValue("opnummer", OPNummer);
                        cmd.Parameters.AddWithValue("opdatum", OPDatum);
                        cmd.Parameters.AddWithValue("gelenk_code", Gelenk_Code);
                        cmd.Parameters.AddWithValue("seite_code", Seite_Code);
                        cmd.Parameters.AddWithValue("arteingriff_code", ArtEingriff_Code);
                        // From here on values go through AddWithNullableValue, including the int?
                        // ZweiZeitWechsel; the fields above use AddWithValue directly.
                        cmd.Parameters.AddWithNullableValue("vorop_code", VorOP_Code);
                        cmd.Parameters.AddWithNullableValue("wechselgrund_code", Wechselgrund_Code);
                        cmd.Parameters.AddWithNullableValue("freitext", Freitext);
                        cmd.Parameters.AddWithNullableValue("zweizeit_wechsel", ZweiZeitWechsel);
                        cmd.Parameters.AddWithNullableValue("arzt_titel", ArztTitel);
                        cmd.Parameters.AddWithNullableValue("arzt_vorname", ArztVorname);
                        cmd.Parameters.AddWithNullableValue("arzt_nachname", ArztNachname);
                        cmd.Parameters.AddWithNullableValue("asa_code", Asa_Code);
                        cmd.Parameters.AddWithNullableValue("weiterbildungseingriff_code", WeiterbildungsEingriff_Code);
                        cmd.Parameters.AddWithNullableValue("endocerteingriff_code", EndoCertEingriff_Code);

                        cmd.ExecuteNonQuery();
                    }

                    // Articles are inserted only after the operation row. Each one gets this
                    // handler, so its insert uses the same connection and ActiveTransaction as the
                    // row above.
                    foreach (OPArtikelModel opArtikel in OPArtikel)
                    {
                        opArtikel.DbHandler = handler;
                        // The article's messages are rewrapped as outer and inner exception
                        // messages, so the outer catch copies them into this model unchanged. For
                        // example, an article failing with message A and details B leaves
                        // LastErrorMessage A and LastErrorMessageDetails B here. If the article
                        // had no details, the inner Exception carries .NET's default message
                        // instead of null.
                        if (opArtikel.Create() < 0)
                            throw new Exception(opArtikel.LastErrorMessage, new Exception(opArtikel.LastErrorMessageDetails));
                    }

                    // Commit happens only after every article has succeeded; with an empty
                    // OPArtikel list only the operation row is committed.
                    handler.CommitTransaction();
                }
                catch (Exception)
                {
                    handler.RollbackTransaction();
                    throw;
                }
                finally
                {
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
                // Closes the handler even when it was supplied through DbHandler.
                handler.CloseDB(true);
            }
        }

        public EprdEditDBHandler DbHandler { get; set; }
    }
}
