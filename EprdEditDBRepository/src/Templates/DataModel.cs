/*
 * Follows the same shape as ArtikelModel and ErfasserModel: each method creates an
 * EprdEditDBHandler, opens it before the try, runs one NpgsqlCommand on its Connection without a
 * transaction and closes the handler in finally with CloseDB(true). Exceptions are caught and
 * turned into LastErrorMessage, LastErrorMessageDetails and a return value of -1, so callers test
 * the int result instead of catching.
 */
using EPRDCommon.WPF.Interfaces;
using EprdEditDBRepository.Extensions;
using Npgsql;
using System;

namespace EprdEditDBRepository.Templates
{
    public class DataModel : ICrud
    {
        public string LastErrorMessage { get; set; }
        public string LastErrorMessageDetails { get; set; }

        /// <summary>
        /// Returns iRetValue, which stays 0 whatever ExecuteNonQuery reports; only an exception
        /// gives -1.
        /// </summary>
        public int Create()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();
            try
            {
                int iRetValue = 0;
                string sCommand = "";
                using (NpgsqlCommand cmd = new NpgsqlCommand(sCommand, oHandler.Connection))
                {
                    cmd.ExecuteNonQuery();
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
        /// The command runs inside the try, so a failing query is reported through LastErrorMessage
        /// and -1 rather than thrown.
        /// </summary>
        public int Read()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            // OpenDB is called outside the try, so a failure to open reaches the caller and the
            // finally block does not run.
            oHandler.OpenDB();

            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("", oHandler.Connection))
                {
                    int iRetValue = 0;
                    using (NpgsqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {

                        }
                        rd.Close();
                    }
                    return iRetValue;
                }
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
        public int Update()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();
            try
            {
                int iRetValue = 0;
                string sCommand = "";
                using (NpgsqlCommand cmd = new NpgsqlCommand(sCommand, oHandler.Connection))
                {
                    cmd.ExecuteNonQuery();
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
        /// Treats zero affected rows as a failure with its own message and -1, whereas
        /// ArtikelModel.Delete and ErfasserModel.Delete return 0 in that case.
        /// </summary>
        public int Delete()
        {
            EprdEditDBHandler oHandler = new EprdEditDBHandler();
            oHandler.OpenDB();
            try
            {
                int iRetValue = 0;
                string sCommand = "";
                using (NpgsqlCommand cmd = new NpgsqlCommand(sCommand, oHandler.Connection))
                {
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        LastErrorMessage = "Es wurden kein Datensatz gelöscht.";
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
    }
}
