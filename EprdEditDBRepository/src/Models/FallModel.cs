/*
 * Holds one row of eprd_fall together with its operations and their articles, and reads and writes
 * them with Npgsql commands through EprdEditDBHandler. All public database methods except
 * GetFaelleZurUebertragung open a handler, start a transaction, commit on success or roll back on
 * an exception, then close the transaction and the connection. Every public method catches its
 * exceptions and returns -1, with the exception message in LastErrorMessage and the inner
 * exception's message in LastErrorMessageDetails. Reading loads the case row, then its operations
 * ordered by opnummer, then each operation's articles ordered by lfdnr. Create writes the case row
 * first and then hands its handler to each operation so all inserts share one transaction, and
 * Update routes Delete and Create through the shared _updateHandler field.
 */
using EprdEditDBRepository.Extensions;
using EPRDCommon.WPF.Interfaces;
using System;
using System.Collections.Generic;
using Npgsql;

namespace EprdEditDBRepository.Models
{
    /// <summary>
    /// Results follow one pattern across the methods: a row count or 1 on success, 0 where a lookup
    /// finds nothing without treating it as an error, and -1 on any failure.
    /// </summary>
    public class FallModel : ICrud
    {
        public string Id { get; set; }
        public string FkErfasser { get; set; }
        public DateTime ErstelltAm { get; set; }
        public DateTime? GeaendertAm { get; set; }
        public DateTime? FreigegebenAm { get; set; }
        public DateTime? GesendetAm { get; set; }
        public int Status { get; set; }
        public string SatzId { get; set; }
        /// <summary>
        /// Starts at 1 for a new instance; Read and ReadForKhIntKennz replace it with the stored
        /// version column, and Create writes the current value back unchanged.
        /// </summary>
        public int Version { get; set; } = 1;
        public DateTime AufnDatum { get; set; }
        public string KhIntKennz { get; set; }
        public string KKPat { get; set; }
        public string VNrPat { get; set; }
        public DateTime GebDatumPat { get; set; }
        public string Geschlecht_Code { get; set; }
        public int EwReg { get; set; }
        public int EwFrueh { get; set; }
        public int EwSpei { get; set; }
        /// <summary>
        /// These nullable fields start at 0 rather than null on a new instance; the read methods
        /// overwrite them with whatever GetNullableIntValue returns for the column.
        /// </summary>
        public int? EwKhAw { get; set; } = 0;
        public string Info { get; set; }
        public string Titel { get; set; }
        public string Vorname { get; set; }
        public string Nachname { get; set; }
        public string Strasse { get; set; }
        public string PLZ { get; set; }
        public string Ort { get; set; }
        public int? Valide { get; set; }
        public int? Active_Flag { get; set; } = 0;
        public int? Uebertragen { get; set; } = 0;
        public int? KoerperGroesse { get; set; } = 0;
        public int? KoerperGewicht { get; set; } = 0;
        /// <summary>
        /// Set by every catch block below, so after a -1 result these describe the failure. The
        /// details hold only the inner exception's message, so they are null when the exception had
        /// no inner exception.
        /// </summary>
        public string LastErrorMessage { get; set; }
        public string LastErrorMessageDetails { get; set; }
        /// <summary>
        /// The private setter lets callers add and remove entries but not replace the list. Create
        /// inserts every entry after the case row, and ReadOpDaten appends to it.
        /// </summary>
        public List<OperationModel> Operationen { get; private set; } = new List<OperationModel>();
        /// <summary>
        /// Non-null only while Update runs; Create and Delete then take this handler instead of
        /// building their own, so both run on Update's connection.
        /// </summary>
        private EprdEditDBHandler _updateHandler;

        public int Create()
        {
            // Outside Update this is a fresh handler; inside Update it is the one Update already
            // opened and started a transaction on.
            EprdEditDBHandler handler = _updateHandler ?? new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                handler.StartTransaction();

                try
                {
                    // Receives only the row count of the case insert; the operation inserts below
                    // do not change it, so a successful call returns the count for the single case
                    // row.
                    int ret = 0;
                    using (NpgsqlCommand cmd = new NpgsqlCommand("insert into eprd_fall(id, fk_erfasser, erstelltam, geaendertam, freigegebenam, gesendetam, status, satzid, version, aufndatum, khintkennz, kkpat, vnrpat, gebdatumpat, geschlecht_code, ewreg, ewfrueh, ewspei, ewkhaw, info, titel, vorname, nachname, strasse, plz, ort, valide, active_flag, uebertragen, koerpergroesse, koerpergewicht) values (@id, @fk_erfasser, @erstelltam, @geaendertam, @freigegebenam, @gesendetam, @status, @satzid, @version, @aufndatum, @khintkennz, @kkpat, @vnrpat, @gebdatumpat, @geschlecht_code, @ewreg, @ewfrueh, @ewspei, @ewkhaw, @info, @titel, @vorname, @nachname, @strasse, @plz, @ort, @valide, @active_flag, @uebertragen, @koerpergroesse, @koerpergewicht)", handler.Connection, handler.ActiveTransaction))
                    {
                        cmd.Parameters.AddWithValue("id", Id);
                        cmd.Parameters.AddWithValue("fk_erfasser", FkErfasser);
                        cmd.Parameters.AddWithValue("erstelltam", ErstelltAm);
                        cmd.Parameters.AddWithNullableValue("geaendertam", GeaendertAm);
                        cmd.Parameters.AddWithNullableValue("freigegebenam", FreigegebenAm);
                        cmd.Parameters.AddWithNullableValue("gesendetam", GesendetAm);
                        cmd.Parameters.AddWithValue("status", Status);
                        cmd.Parameters.AddWithValue("satzid", SatzId);
                        cmd.Parameters.AddWithValue("version", Version);
                        cmd.Parameters.AddWithValue("aufndatum", AufnDatum);
                        cmd.Parameters.AddWithValue("khintkennz", this.KhIntKennz);
                        cmd.Parameters.AddWithValue("kkpat", KKPat);
                        cmd.Parameters.AddWithValue("vnrpat", VNrPat);
                        cmd.Parameters.AddWithValue("gebdatumpat", GebDatumPat);
                        cmd.Parameters.AddWithValue("geschlecht_code", Geschlecht_Code);
                        cmd.Parameters.AddWithValue("ewreg", EwReg);
                        cmd.Parameters.AddWithValue("ewfrueh", EwFrueh);
                        cmd.Parameters.AddWithValue("ewspei", EwSpei);
                        cmd.Parameters.AddWithNullableValue("ewkhaw", this.EwKhAw);
                        cmd.Parameters.AddWithNullableValue("info", this.Info);
                        cmd.Parameters.AddWithNullableValue("koerpergroesse", this.KoerperGroesse);
                        cmd.Parameters.AddWithNullableValue("koerpergewicht", this.KoerperGewicht);
                        cmd.Parameters.AddWithNullableValue("titel", Titel);
                        cmd.Parameters.AddWithNullableValue("vorname", Vorname);
                        cmd.Parameters.AddWithNullableValue("nachname", Nachname);
                        cmd.Parameters.AddWithNullableValue("strasse", Strasse);
                        cmd.Parameters.AddWithNullableValue("plz", PLZ);
                        cmd.Parameters.AddWithNullableValue("ort", Ort);
                        cmd.Parameters.AddWithNullableValue("valide", Valide);
                        cmd.Parameters.AddWithNullableValue("active_flag", Active_Flag);
                        cmd.Parameters.AddWithNullableValue("uebertragen", Uebertragen);
                        ret = cmd.ExecuteNonQuery();
                    }

                    // Operations are inserted after the case row, in list order, on the same
                    // handler and transaction; a failing operation therefore also discards the
                    // case row through the rollback below.
                    foreach(OperationModel op in Operationen)
                    {
                        op.DbHandler = handler;
                        // Worked trace: an operation fails with LastErrorMessage "X" and details
                        // "Y"; the thrown exception carries "X" with an inner exception "Y", the
                        // inner catch rolls back and rethrows, and the outer catch stores "X" and
                        // "Y" on this case and returns -1.
                        if(op.Create() < 0)
                            throw new Exception(op.LastErrorMessage, new Exception(op.LastErrorMessageDetails));
                    }

                    // Commits only after the case row and every operation have been written.
                    handler.CommitTransaction();
                    return ret;
                }
                catch (Exception)
                {
                    // Rolls back and rethrows, so the outer catch turns every failure, including
                    // failures of the operations, into -1 with the error fields set.
                    handler.RollbackTransaction();
                    throw;
                }
                finally
                {
                    // Runs after either the commit or the rollback.
                    handler.CloseTransaction();
                }
            }
            catch (Exception ex)
            {
                // Any exception from opening, starting the transaction or the rollback itself also
                // lands here and becomes -1.
                this.LastErrorMessage = ex.Message;
                this.LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                // Closes the connection on every path, including when the handler came from
                // Update.
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Loads the articles of one operation, ordered by lfdnr, and appends them to its OPArtikel
        /// list; it runs on the caller's connection and transaction and opens neither itself.
        /// </summary>
        private void ReadOpArtikel(OperationModel opEntry, EprdEditDBHandler handler)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand("select * from eprd_op_artikel where fk_eprd_operation = @fk_eprd_operation order by lfdnr", handler.Connection, handler.ActiveTransaction))
            {
                cmd.Parameters.AddWithValue("fk_eprd_operation", opEntry.Id);
                // The reader is closed in the finally block so the connection is free for the next
                // command even if mapping a row throws.
                NpgsqlDataReader reader = cmd.ExecuteReader();

                try
                {
                    while (reader.Read())
                    {
                        OPArtikelModel art = new OPArtikelModel();
                        art.Id = reader.GetStringValue("id");
                        art.FkEprdOperation = reader.GetStringValue("fk_eprd_operation");
                        art.LfdNr = reader.GetIntValue("lfdnr");
                        art.ArtikelNr = reader.GetStringValue("artikelnr");
                        art.ArtikelTyp_Code = reader.GetStringValue("artikeltyp_code");
                        art.Hersteller_Code = reader.GetStringValue("hersteller_code");
                        art.Bezeichnung = reader.GetStringValue("bezeichnung");
                        art.Charge = reader.GetStringValue("charge");
                        art.Menge = reader.GetDecimalValue("menge");
                        art.Einheit_Code = reader.GetStringValue("einheit_code");
                        art.SerienNr = reader.GetStringValue("seriennr");
                        opEntry.OPArtikel.Add(art);
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Loads all operations of this case in opnummer order, each with its articles; called by
        /// Read and ReadForKhIntKennz right after the case row has been mapped, inside their
        /// transaction.
        /// </summary>
        private void ReadOpDaten(string caseId, EprdEditDBHandler handler)
        {
            // handler ist geöffnet und es ist eine Transaction gestartet...

            using (NpgsqlCommand cmd = new NpgsqlCommand("select * from eprd_operation where fk_eprd_fall = @fk_eprd_fall order by opnummer", handler.Connection, handler.ActiveTransaction))
            {
                // The lookup key is this.Id, which the caller has just filled from the case row.
                cmd.Parameters.AddWithValue("fk_eprd_fall", this.Id);
                NpgsqlDataReader reader = cmd.ExecuteReader();

                try
                {
                    while (reader.Read())
                    {
                        OperationModel opEntry = new OperationModel();
                        opEntry.Id = reader.GetStringValue("id");
                        opEntry.FkEprdFall = reader.GetStringValue("fk_eprd_fall");
                        opEntry.OPNummer = reader.GetIntValue("opnummer");
                        opEntry.OPDatum = reader.GetDateTimeValue("opdatum");
                        opEntry.Gelenk_Code = reader.GetStringValue("gelenk_code");
                        opEntry.Seite_Code = reader.GetStringValue("seite_code");
                        opEntry.ArtEingriff_Code = reader.GetStringValue("arteingriff_code");
                        opEntry.VorOP_Code = reader.GetStringValue("vorop_code");
                        opEntry.Wechselgrund_Code = reader.GetStringValue("wechselgrund_code");
                        opEntry.Freitext = reader.GetStringValue("freitext");
                        opEntry.ZweiZeitWechsel = reader.GetNullableIntValue("zweizeit_wechsel");
                        opEntry.ArztTitel = reader.GetStringValue("arzt_titel");
                        opEntry.ArztVorname = reader.GetStringValue("arzt_vorname");
                        opEntry.ArztNachname = reader.GetStringValue("arzt_nachname");
                        opEntry.Asa_Code = reader.GetStringValue("asa_code");
                        opEntry.WeiterbildungsEingriff_Code = reader.GetStringValue("weiterbildungseingriff_code");
                        opEntry.EndoCertEingriff_Code = reader.GetStringValue("endocerteingriff_code");
                        this.Operationen.Add(opEntry);
                    }
                }
                finally
                {
                    reader.Close();
                }
            }

            // Articles are fetched only after the operations reader is closed, because an Npgsql
            // connection allows one open data reader at a time; each operation then costs one more
            // query.
            foreach(OperationModel opEntry in this.Operationen)
            {
                this.ReadOpArtikel(opEntry, handler);
            }
        }

        /// <summary>
        /// Copies every eprd_fall column of the reader's current row into this instance, so the
        /// caller must already have advanced the reader to a row. Operationen is not touched here.
        /// </summary>
        private void InitFallDatenFromReader(NpgsqlDataReader reader)
        {
            this.Id = reader.GetStringValue("id");
            this.FkErfasser = reader.GetStringValue("fk_erfasser");
            this.ErstelltAm = reader.GetDateTimeValue("erstelltam");
            this.GeaendertAm = reader.GetNullableDateTimeValue("geaendertam");
            this.FreigegebenAm = reader.GetNullableDateTimeValue("freigegebenam");
            this.GesendetAm = reader.GetNullableDateTimeValue("gesendetam");
            this.Status = reader.GetIntValue("status");
            this.SatzId = reader.GetStringValue("satzid");
            this.Version = reader.GetIntValue("version");
            this.AufnDatum = reader.GetDateTimeValue("aufndatum");
            this.KhIntKennz = reader.GetStringValue("khintkennz");
            this.KKPat = reader.GetStringValue("kkpat");
            this.VNrPat = reader.GetStringValue("vnrpat");
            this.GebDatumPat = reader.GetDateTimeValue("gebdatumpat");
            this.Geschlecht_Code = reader.GetStringValue("geschlecht_code");
            this.EwReg = reader.GetIntValue("ewreg");
            this.EwFrueh = reader.GetIntValue("ewfrueh");
            this.EwSpei = reader.GetIntValue("ewspei");
            this.EwKhAw = reader.GetNullableIntValue("ewkhaw");
            this.Info = reader.GetStringValue("info");
            this.Titel = reader.GetStringValue("titel");
            this.Vorname = reader.GetStringValue("vorname");
            this.Nachname = reader.GetStringValue("nachname");
            this.Strasse = reader.GetStringValue("strasse");
            this.PLZ = reader.GetStringValue("plz");
            this.Ort = reader.GetStringValue("ort");
            this.Valide = reader.GetNullableIntValue("valide");
            this.Active_Flag = reader.GetNullableIntValue("active_flag");
            this.Uebertragen = reader.GetNullableIntValue("uebertragen");
            this.KoerperGroesse = reader.GetNullableIntValue("koerpergroesse");
            this.KoerperGewicht = reader.GetNullableIntValue("koerpergewicht");
        }

        /// <summary>
        /// Loads the case whose id equals Id, with its operations and their articles, in one
        /// transaction.
        /// </summary>
        public int Read()
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                handler.StartTransaction();

                try
                {
                    int ret = 0;
                    using (NpgsqlCommand cmd = new NpgsqlCommand("select * from eprd_fall where id = @id", handler.Connection, handler.ActiveTransaction))
                    {
                        cmd.Parameters.AddWithValue("id", this.Id);
                        NpgsqlDataReader reader = cmd.ExecuteReader();

                        try
                        {
                            // A missing case is raised as an exception inside the transaction, so
                            // the caller gets -1 and LastErrorMessage holds the not-found text;
                            // Read therefore never returns 0.
                            if (reader.Read())
                            {
                                this.InitFallDatenFromReader(reader);
                                ret = 1;
                            }
                            else
                                throw new Exception("Es wurde kein passender Fall gefunden.");
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }

                    if (ret == 1)
                        this.ReadOpDaten(Id, handler);

                    // The three kinds of select run in one transaction, so the case, its
                    // operations and articles are read together.
                    handler.CommitTransaction();
                    return ret;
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
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = ex.Message;
                this.LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Works like Read but looks the case up by khintkennz, and returns 0 instead of -1 when no
        /// row matches, leaving the instance unchanged. If several rows match, only the first
        /// returned row is loaded; the query has no order by, so which row that is is not fixed.
        /// </summary>
        public int ReadForKhIntKennz(string khIntKennz)
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                handler.StartTransaction();

                try
                {
                    int ret = 0;
                    using (NpgsqlCommand cmd = new NpgsqlCommand("select * from eprd_fall where khintkennz = @khintkennz", handler.Connection, handler.ActiveTransaction))
                    {
                        cmd.Parameters.AddWithValue("khintkennz", khIntKennz);
                        NpgsqlDataReader reader = cmd.ExecuteReader();

                        try
                        {
                            if (reader.Read())
                            {
                                this.InitFallDatenFromReader(reader);
                                ret = 1;
                            }
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }

                    // Operations are looked up by the Id just copied from the matched row, not by
                    // khIntKennz.
                    if (ret == 1)
                        this.ReadOpDaten(Id, handler);

                    handler.CommitTransaction();
                    return ret;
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
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = ex.Message;
                this.LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Replaces the case by deleting and re-creating it. Delete and Create run on this handler
        /// and inside the transaction started here, so a failed re-create keeps the old case.
        /// </summary>
        public int Update()
        { 
            EprdEditDBHandler handler = new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                handler.StartTransaction();
                // Set only once the transaction has started, so Delete and Create below take this
                // handler; the finally block clears it again.
                _updateHandler = handler;

                try
                {
                    // A failing Delete has already filled LastErrorMessage and its details;
                    // rethrowing them here skips Create and leads to the rollback below.
                    if(Delete() < 0)
                        throw new Exception(this.LastErrorMessage, new Exception(this.LastErrorMessageDetails));

                    // Create inserts the case row again from the current property values, followed
                    // by every entry of Operationen.
                    int ret = Create();
                    if (ret < 0)
                        throw new Exception(this.LastErrorMessage, new Exception(this.LastErrorMessageDetails));

                    handler.CommitTransaction();
                    // Returns Create's result, the row count of the case insert.
                    return ret;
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
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = ex.Message;
                this.LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                // Cleared before the connection closes, so later standalone Create or Delete calls
                // build their own handler again.
                _updateHandler = null;
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Deletes the eprd_fall row with this Id and returns the number of deleted rows, which is
        /// 0 when no row matched; the statement names only that table.
        /// </summary>
        public int Delete()
        {
            EprdEditDBHandler handler = _updateHandler ?? new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                handler.StartTransaction();

                try
                {
                    int ret = 0;
                    using (NpgsqlCommand cmd = new NpgsqlCommand("delete from eprd_fall where id=@id", handler.Connection, handler.ActiveTransaction))
                    {
                        cmd.Parameters.AddWithValue("id", Id);
                        ret = cmd.ExecuteNonQuery();
                    }
                    handler.CommitTransaction();
                    return ret;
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
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = ex.Message;
                this.LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Writes the given status to the row with this Id and returns the number of updated rows,
        /// 0 when the Id is not found. The Status property of this instance keeps its old value.
        /// </summary>
        public int ChangeStatus(int status)
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                handler.StartTransaction();

                try
                {
                    int ret = 0;
                    using (NpgsqlCommand cmd = new NpgsqlCommand("update eprd_fall set status=@status where id=@id", handler.Connection, handler.ActiveTransaction))
                    {
                        cmd.Parameters.AddWithValue("status", status);
                        cmd.Parameters.AddWithValue("id", Id);
                        ret = cmd.ExecuteNonQuery();
                    }
                    handler.CommitTransaction();
                    return ret;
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
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = ex.Message;
                this.LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Sets status 5, uebertragen 1 and gesendetam to dt in one statement. Only the database
        /// row changes; the properties of this instance keep their old values, and the result is
        /// the number of updated rows.
        /// </summary>
        public int UpdateGesendetAm(DateTime dt)
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                handler.StartTransaction();

                try
                {
                    int ret = 0;
                    using (NpgsqlCommand cmd = new NpgsqlCommand("update eprd_fall set status='5', uebertragen=1, gesendetam=@gesendetam where id=@id", handler.Connection, handler.ActiveTransaction))
                    {
                        cmd.Parameters.AddWithValue("gesendetam", dt);
                        cmd.Parameters.AddWithValue("id", Id);
                        ret = cmd.ExecuteNonQuery();
                    }
                    handler.CommitTransaction();
                    return ret;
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
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = ex.Message;
                this.LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Sets status 7, uebertragen 0 and active_flag 0, and writes the given date into
        /// gesendetam. As with UpdateGesendetAm, only the row changes, not this instance, and the
        /// result is the updated row count.
        /// </summary>
        public int UpdateStorniertAm(DateTime dt)
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                handler.StartTransaction();

                try
                {
                    int ret = 0;
                    using (NpgsqlCommand cmd = new NpgsqlCommand("update eprd_fall set status='7', uebertragen=0, gesendetam=@gesendetam, active_flag=0 where id=@id", handler.Connection, handler.ActiveTransaction))
                    {
                        cmd.Parameters.AddWithValue("gesendetam", dt);
                        cmd.Parameters.AddWithValue("id", Id);
                        ret = cmd.ExecuteNonQuery();
                    }
                    handler.CommitTransaction();
                    return ret;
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
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = ex.Message;
                this.LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }

        /// <summary>
        /// Adds the ids of all cases with status 3 or 6 to the caller's list, oldest erstelltam
        /// first, without a transaction. Returns 1 even when no case matches. The list is not
        /// cleared first, and ids added before a failure stay in it when -1 is returned.
        /// </summary>
        public int GetFaelleZurUebertragung(List<string> fallListe)
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            try
            {
                handler.OpenDB();
                using (NpgsqlCommand cmd = new NpgsqlCommand("select id from eprd_fall where status=3 or status=6 order by erstelltam", handler.Connection))
                {
                    NpgsqlDataReader reader = cmd.ExecuteReader();

                    try
                    {
                        while (reader.Read())
                        {
                            fallListe.Add(reader.GetStringValue("id"));
                        }

                        return 1;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = ex.Message;
                this.LastErrorMessageDetails = ex.InnerException?.Message;
                return -1;
            }
            finally
            {
                handler.CloseDB(true);
            }
        }
    }
}
