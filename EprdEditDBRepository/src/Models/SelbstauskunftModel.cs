/*
 * Stores one self-disclosure record in eprd_selbstauskunft, with create, read, update and delete
 * by its integer Id. Create draws the Id from the sequence seqid_eprd_selbstauskunft before
 * inserting, so callers need not set it, while the other three methods need it set. Each method
 * creates its own EprdEditDBHandler, runs without a transaction and closes the connection in
 * finally. Failures return -1 and leave the exception's message and inner message in
 * LastErrorMessage and LastErrorMessageDetails.
 */
using System;
using EPRDCommon.WPF.Interfaces;
using EprdEditDBRepository;
using EprdEditDBRepository.Extensions;
using Npgsql;

namespace EprdEditDBRepository.Models
{
    public class SelbstauskunftModel : ICrud
    {
        public Int32 Id { get; set; }
        public string FkErfasser { get; set; }
        public DateTime ErstelltAm { get; set; }
        /// <summary>
        /// Create does not write GeaendertAm; only Update does, so a new row gets the table's own
        /// value for that column.
        /// </summary>
        public DateTime? GeaendertAm { get; set; }
        public DateTime? FreigegebenAm { get; set; }
        public DateTime? GesendetAm { get; set; }
        public string NamePat { get; set; }
        public string VNrPat { get; set; }
        public DateTime GebDatumPat { get; set; }
        public string AuftragsNummer { get; set; }
        public string Geschlecht_Code { get; set; }
        public int Status { get; set; }

        public string LastErrorMessage { get; set; }

        public string LastErrorMessageDetails { get; set; }

        public int Create()
        {
            // OpenDB runs outside the try in every method, so an error while opening the
            // connection is thrown to the caller instead of being returned as -1.
            EprdEditDBHandler handler = new EprdEditDBHandler();

            handler.OpenDB();

            try
            {
                // nextval yields a bigint. The ::integer cast makes the scalar a boxed int, which
                // the (int) unboxing cast below requires; a null result falls back to 0.
                using (NpgsqlCommand cmd = new NpgsqlCommand("select nextval('seqid_eprd_selbstauskunft')::integer", handler.Connection))
                {
                    // Id is assigned here, before the insert, and stays set even if the insert
                    // below fails.
                    Id = (int)(cmd.ExecuteScalar() ?? 0);
                }

                // The sequence call and the insert are separate statements outside any
                // transaction, so a failed insert still consumes a sequence number.
                using (NpgsqlCommand cmd = new NpgsqlCommand("insert into eprd_selbstauskunft(id, fk_erfasser, erstelltam, status, freigegebenam, gesendetam, namepat, vnrpat, gebdatumpat, geschlecht_code, auftragsnummer) values (@id, @fk_erfasser, @erstelltam, @status, @freigegebenam, @gesendetam, @namepat, @vnrpat, @gebdatumpat, @geschlecht_code, @auftragsnummer)", handler.Connection))
                {
                    cmd.Parameters.AddWithValue("@id", Id);
                    cmd.Parameters.AddWithValue("@fk_erfasser", FkErfasser);
                    cmd.Parameters.AddWithValue("@erstelltam", ErstelltAm);
                    cmd.Parameters.AddWithValue("@status", Status);
                    cmd.Parameters.AddWithNullableValue("@freigegebenam", FreigegebenAm);
                    cmd.Parameters.AddWithNullableValue("@gesendetam", GesendetAm);
                    cmd.Parameters.AddWithValue("@namepat", NamePat); 
                    cmd.Parameters.AddWithValue("@vnrpat", VNrPat);
                    cmd.Parameters.AddWithValue("@gebdatumpat", GebDatumPat);
                    cmd.Parameters.AddWithValue("@geschlecht_code", Geschlecht_Code);
                    // A null AuftragsNummer is stored as an empty string rather than NULL; Update
                    // does the same.
                    cmd.Parameters.AddWithValue("@auftragsnummer", AuftragsNummer ?? "");

                    cmd.ExecuteNonQuery();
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

        /// <summary>
        /// Returns 0 whether or not a row matched; on a miss all properties keep their earlier
        /// values.
        /// </summary>
        public int Read()
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            handler.OpenDB();

            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("select * from eprd_selbstauskunft where id = @id", handler.Connection))
                {
                    cmd.Parameters.AddWithValue("@id", Id);

                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            Id = reader.GetIntValue("id");
                            FkErfasser = reader.GetStringValue("fk_erfasser");
                            ErstelltAm = reader.GetDateTimeValue("erstelltam");
                            Status = reader.GetIntValue("status");
                            GeaendertAm = reader.GetNullableDateTimeValue("geaendertam");
                            FreigegebenAm = reader.GetNullableDateTimeValue("freigegebenam");
                            GesendetAm = reader.GetNullableDateTimeValue("gesendetam");
                            NamePat = reader.GetStringValue("namepat");
                            VNrPat = reader.GetStringValue("vnrpat");
                            GebDatumPat = reader.GetDateTimeValue("gebdatumpat");
                            Geschlecht_Code = reader.GetStringValue("geschlecht_code");
                            AuftragsNummer = reader.GetStringValue("auftragsnummer");
                        }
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

        /// <summary>
        /// Writes every column except fk_erfasser and erstelltam, which stay as Create stored them.
        /// The affected row count is not checked, so an unknown Id still returns 0.
        /// </summary>
        public int Update()
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            handler.OpenDB();

            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("update eprd_selbstauskunft set status = @status, freigegebenam = @freigegebenam, gesendetam = @gesendetam, geaendertam = @geaendertam, namepat = @namepat, vnrpat = @vnrpat, gebdatumpat = @gebdatumpat, geschlecht_code = @geschlecht_code, auftragsnummer = @auftragsnummer where id = @id", handler.Connection))
                {
                    cmd.Parameters.AddWithValue("@status", Status);
                    // The nullable dates go through AddWithNullableValue; GeaendertAm is written
                    // only here.
                    cmd.Parameters.AddWithNullableValue("@geaendertam", GeaendertAm);
                    cmd.Parameters.AddWithNullableValue("@freigegebenam", FreigegebenAm);
                    cmd.Parameters.AddWithNullableValue("@gesendetam", GesendetAm);
                    cmd.Parameters.AddWithValue("@namepat", NamePat);
                    cmd.Parameters.AddWithValue("@vnrpat", VNrPat);
                    cmd.Parameters.AddWithValue("@gebdatumpat", GebDatumPat);
                    cmd.Parameters.AddWithValue("@geschlecht_code", Geschlecht_Code);
                    cmd.Parameters.AddWithValue("@auftragsnummer", AuftragsNummer ?? "");
                    cmd.Parameters.AddWithValue("@id", Id);

                    cmd.ExecuteNonQuery();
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

        /// <summary>
        /// Returns -1 with a fixed message when no row has this Id; LastErrorMessageDetails is not
        /// reset on that path.
        /// </summary>
        public int Delete()
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            handler.OpenDB();

            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("delete from eprd_selbstauskunft where id = @id", handler.Connection))
                {
                    cmd.Parameters.AddWithValue("@id", Id);
                    if (cmd.ExecuteNonQuery() == 0)
                    {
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
