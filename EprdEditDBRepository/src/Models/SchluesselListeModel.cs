/*
 * Loads code lists with their values into itself, since it is a List of SchluesselModel. Read
 * joins schluessel with schluessel_wert, optionally restricted to one list name compared
 * case-insensitively. It folds the flat rows into one SchluesselModel per list with its values
 * attached. Success returns 0; failure returns -1 with the messages stored.
 */
using EprdEditDBRepository.Extensions;
using EprdEditDBRepository.Shared;
using EPRDCommon.WPF.Interfaces;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace EprdEditDBRepository.Models
{
    public partial class SchluesselListeModel : List<SchluesselModel>, ICrud
    {
        public string SchluesselFilter { get; set; }
        public string LastErrorMessage { get; set; }
        public string LastErrorMessageDetails { get; set; }

        public int Read() 
        {
            EprdEditDBHandler handler = new EprdEditDBHandler();

            handler.OpenDB();

            try
            {
                // The inner join leaves out any list that has no values at all.
                string strSqlCmd = "select s.*, sw.id as sw_id, sw.code, sw.bezeichnung from schluessel s join schluessel_wert sw on (sw.fk_schluessel = s.id) ";
                if (!string.IsNullOrEmpty(SchluesselFilter))
                    strSqlCmd += "where lower(s.name) = lower(@name) ";

                // Sorting by s.id keeps each list's rows together, which the grouping loop below
                // relies on; sw.id fixes the order of values within a list.
                strSqlCmd += "order by s.id, sw.id ";

                using (var cmd = new NpgsqlCommand(strSqlCmd, handler.Connection))
                {
                    int ret = 0;

                    if (!string.IsNullOrEmpty(SchluesselFilter))
                        cmd.Parameters.AddWithValue("name", SchluesselFilter);

                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        string schluesselName = "";
                        SchluesselModel schluesselModel = null;
                        // A new SchluesselModel starts whenever the name differs from the previous
                        // row's. For example, rows (1,'A',10), (1,'A',11), (2,'B',20) give list A
                        // with values 10 and 11 and list B with value 20.
                        while (reader.Read())
                        {
                            string schluessel = reader.GetStringValue("name");
                            if (schluessel != schluesselName)
                            {
                                schluesselModel = new SchluesselModel { Id = reader.GetIntValue("id"), Name = schluessel };
                                // Entries are appended to whatever the list already holds; nothing
                                // is cleared first, so a second Read adds the same lists again.
                                Add(schluesselModel);
                                schluesselName = schluessel;
                            }

                            schluesselModel?.SchluesselWerte.Add(new SchluesselWertModel
                            {
                                Id = reader.GetIntValue("sw_id"),
                                FkSchluessel = schluesselModel.Id,
                                Code = reader.GetStringValue("code"),
                                Bezeichnung = reader.GetStringValue("bezeichnung")
                            });
                        }
                    }

                    return ret;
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
                handler.CloseDB(true);
            }
        }
    }
}
