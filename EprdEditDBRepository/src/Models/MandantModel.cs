/*
 * Holds a row of the mandant table and reads, inserts and updates it with Npgsql commands, each
 * call on a new EprdEditDBHandler whose connection is closed in a finally block. None of these
 * methods uses a transaction. Failures are caught and turned into -1, with a fixed German message
 * in LastErrorMessage and the text from AppFunctions.GetExceptionText in LastErrorMessageDetails.
 * Delete is not supported and throws.
 */
using EprdEditDBRepository.Extensions;
using EPRDCommon.WPF.Interfaces;
using elrevio;
using Npgsql;

namespace EprdEditDBRepository.Models
{
    public class MandantModel : ICrud
    {
        public string Id { get; set; }
        public string MandantenNr { get; set; }
        public string MandantenName { get; set; }
        public string LizenzKey { get; set; }
        public string IkNrKh { get; set; }
        public int BsNr { get; set; }
        public string Standort { get; set; }
        public string LastErrorMessage { get; set; }
        public string LastErrorMessageDetails { get; set; }

        /// <summary>
        /// Inserts one row from the current properties and returns 1 whenever the insert does not
        /// throw; the affected row count is not checked.
        /// </summary>
        public int Create()
        {
            try
            {
                // The handler is created inside the outer try, so a failure in its constructor or
                // in OpenDB also ends in -1.
                EprdEditDBHandler handler = new EprdEditDBHandler();

                try
                {
                    handler.OpenDB();

                    using (NpgsqlCommand cmd = new NpgsqlCommand("insert into mandant (id, mandantennr, mandantenname, lizenzkey, iknrkh, bsnr, standort) values (@id, @mandantennr, @mandantenname, @lizenzkey, @iknrkh, @bsnr, @standort)", handler.Connection))
                    {
                        cmd.Parameters.AddWithValue("id", Id);
                        cmd.Parameters.AddWithValue("mandantennr", MandantenNr);
                        cmd.Parameters.AddWithValue("mandantenname", MandantenName);
                        cmd.Parameters.AddWithValue("lizenzkey", LizenzKey);
                        cmd.Parameters.AddWithValue("iknrkh", IkNrKh);
                        cmd.Parameters.AddWithValue("bsnr", BsNr);
                        cmd.Parameters.AddWithValue("standort", Standort);
                        cmd.ExecuteNonQuery();
                        return 1;
                    }
                }
                finally
                {
                    handler.CloseDB(true);
                }
            }
            catch (System.Exception ex)
            {
                // The exception's own message is replaced by this fixed text; the original text
                // goes into the details.
                LastErrorMessage = "Fehler beim Erstellen der Mandatendaten.";
                LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);
                return -1;
            }
        }

        /// <summary>
        /// Loads the first row of an unfiltered select on mandant, ignoring the current Id. Returns
        /// 1 and overwrites every property, including Id, or 0 when the table is empty, leaving the
        /// properties unchanged. The query has no order by, so with several rows which one is
        /// loaded is not fixed.
        /// </summary>
        public int Read()
        {
            try
            {
                EprdEditDBHandler handler = new EprdEditDBHandler();

                try
                {
                    handler.OpenDB();

                    using (NpgsqlCommand cmd = new NpgsqlCommand("select * from mandant", handler.Connection))
                    {
                        NpgsqlDataReader reader = cmd.ExecuteReader();
                        try
                        {
                            if (reader.Read())
                            {
                                Id = reader.GetStringValue("id");
                                MandantenNr = reader.GetStringValue("mandantennr");
                                MandantenName = reader.GetStringValue("mandantenname");
                                LizenzKey = reader.GetStringValue("lizenzkey");
                                IkNrKh = reader.GetStringValue("iknrkh");
                                BsNr = reader.GetIntValue("bsnr");
                                Standort = reader.GetStringValue("standort");
                                return 1;
                            }
                            else
                                return 0;
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }
                }
                finally
                {
                    handler.CloseDB(true);
                }
            }
            catch (System.Exception ex)
            {
                LastErrorMessage = "Fehler beim Auslesen der Mandatendaten.";
                LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);
                return -1;
            }
        }

        /// <summary>
        /// Updates the row whose id equals Id and returns the affected row count, so 0 means no row
        /// had this Id; the id column itself is never changed.
        /// </summary>
        public int Update()
        {
            try
            {
                EprdEditDBHandler handler = new EprdEditDBHandler();

                try
                {
                    handler.OpenDB();

                    using (NpgsqlCommand cmd = new NpgsqlCommand("update mandant set mandantennr=@mandantennr, mandantenname=@mandantenname, lizenzkey=@lizenzkey, iknrkh=@iknrkh, bsnr=@bsnr, standort=@standort where id=@id", handler.Connection))
                    {
                        cmd.Parameters.AddWithValue("mandantennr", MandantenNr);
                        cmd.Parameters.AddWithValue("mandantenname", MandantenName);
                        cmd.Parameters.AddWithValue("lizenzkey", LizenzKey);
                        cmd.Parameters.AddWithValue("iknrkh", IkNrKh);
                        cmd.Parameters.AddWithValue("bsnr", BsNr);
                        cmd.Parameters.AddWithValue("standort", Standort);
                        cmd.Parameters.AddWithValue("id", Id);
                        return cmd.ExecuteNonQuery();
                    }
                }
                finally
                {
                    handler.CloseDB(true);
                }
            }
            catch (System.Exception ex)
            {
                LastErrorMessage = "Fehler beim Aktualisieren der Mandatendaten.";
                LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);
                return -1;
            }
        }

        public int Delete()
        {
            // Unlike the other methods this throws instead of returning -1, and nothing here
            // catches it, so callers of Delete on this type receive the exception.
            throw new System.NotSupportedException();
        }
    }
}
