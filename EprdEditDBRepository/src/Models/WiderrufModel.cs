/*
 * Maps one row of the eprd_widerruf table to properties and runs insert, select, update and delete
 * for that row through parameterized Npgsql commands. Each CRUD method opens its own
 * EprdEditDBHandler connection, runs one command keyed on Id, and calls CloseDB(true) in a finally
 * block. A method returns 0 on success. On a caught exception it returns -1 and stores the
 * exception message, plus any inner exception message, in LastErrorMessage and
 * LastErrorMessageDetails.
 */
using Npgsql;
using System;

using EprdEditDBRepository.Extensions;
using EPRDCommon.WPF.Interfaces;

namespace EprdEditDBRepository.Models
{
	// Model für die Tabelle Eprd_Widerruf
	public class WiderrufModel : ICrud
	{
		#region Properties

		/// <summary>
		/// This is the row key: Read, Update and Delete select their row by this value, so it must
		/// be set before any of them is called.
		/// </summary>
		public String Id { get; set; }
		public String FkErfasser { get; set; }
		public DateTime ErstelltAm { get; set; }
		public int Status { get; set; }
		/// <summary>
		/// Only Update writes this column and Read fills it. Create leaves the column out of its
		/// insert.
		/// </summary>
		public DateTime? GeaendertAm { get; set; }
		public DateTime? FreigegebenAm { get; set; }
		public DateTime? GesendetAm { get; set; }
		public String KKPat { get; set; }
		public String VNrPat { get; set; }
		public DateTime GebDatumPat { get; set; }
		public String Geschlecht_Code { get; set; }
		public int EwReg { get; set; }
		public int EwFrueh { get; set; }
		public int EwSpei { get; set; }
		public int EwKhAw { get; set; }
		#endregion

		#region ICrud

		// (Re-)Action fehlgeschlagen, Fehlermeldung in LastError enthalten
		public String LastErrorMessage { get; set; }
		/// <summary>
		/// Holds the inner exception message of the last caught failure, or null when there was
		/// none. Delete's no-row case does not set it, and neither error field is cleared when a
		/// later call succeeds.
		/// </summary>
		public String LastErrorMessageDetails { get; set; }

		// Eprd-DB handling
		public int Create()
		{
			EprdEditDBHandler handler = new EprdEditDBHandler();

			// OpenDB runs before the try, so an exception it throws goes straight to the caller
			// instead of becoming -1, and CloseDB is not called for it.
			handler.OpenDB();
			try
			{
				using (NpgsqlCommand command = new NpgsqlCommand("insert into eprd_widerruf(id, fk_erfasser, erstelltam, status, freigegebenam, gesendetam, kkpat, vnrpat, gebdatumpat, geschlecht_code, ewreg, ewfrueh, ewspei, ewkhaw) values (@id, @fk_erfasser, @erstelltam, @status, @freigegebenam, @gesendetam, @kkpat, @vnrpat, @gebdatumpat, @geschlecht_code, @ewreg, @ewfrueh, @ewspei, @ewkhaw)", handler.Connection))
				{
					command.Parameters.AddWithValue("@id", Id);
					command.Parameters.AddWithValue("@fk_erfasser", FkErfasser);
					command.Parameters.AddWithValue("@erstelltam", ErstelltAm);
					command.Parameters.AddWithValue("@status", Status);
					// FreigegebenAm and GesendetAm may be unset, so they go through
					// AddWithNullableValue. The other values are bound as they are.
					command.Parameters.AddWithNullableValue("@freigegebenam", FreigegebenAm);
					command.Parameters.AddWithNullableValue("@gesendetam", GesendetAm);
					command.Parameters.AddWithValue("@kkpat", KKPat);
					command.Parameters.AddWithValue("@vnrpat", VNrPat);
					command.Parameters.AddWithValue("@gebdatumpat", GebDatumPat);
					command.Parameters.AddWithValue("@geschlecht_code", Geschlecht_Code);
					command.Parameters.AddWithValue("@ewreg", EwReg);
					command.Parameters.AddWithValue("@ewfrueh", EwFrueh);
					command.Parameters.AddWithValue("@ewspei", EwSpei);
					command.Parameters.AddWithValue("@ewkhaw", EwKhAw);

					command.ExecuteNonQuery();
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
			return 0;
		}

		public int Read()
		{
			EprdEditDBHandler handler = new EprdEditDBHandler();

			handler.OpenDB();
			try
			{
				using (NpgsqlCommand command = new NpgsqlCommand("select * from eprd_widerruf where id = @id", handler.Connection))
				{
					command.Parameters.AddWithValue("@id", Id);

					NpgsqlDataReader reader = command.ExecuteReader();
					try
					{
						// Only the first row is read. If no row matches, all properties keep their
						// values and the method still returns 0, so the result alone does not show
						// whether the row exists.
						if (reader.Read())
						{
							Id = reader.GetStringValue("id");
							FkErfasser = reader.GetStringValue("fk_erfasser");
							// ErstelltAm and GebDatumPat use the non-nullable getter. A NULL in
							// either column throws, so Read returns -1 with Id and FkErfasser
							// already overwritten.
							ErstelltAm = reader.GetDateTimeValue("erstelltam");
							Status = reader.GetIntValue("status");
							GeaendertAm = reader.GetNullableDateTimeValue("geaendertam");
							FreigegebenAm = reader.GetNullableDateTimeValue("freigegebenam");
							GesendetAm = reader.GetNullableDateTimeValue("gesendetam");
							KKPat = reader.GetStringValue("kkpat");
							VNrPat = reader.GetStringValue("vnrpat");
							GebDatumPat = reader.GetDateTimeValue("gebdatumpat");
							Geschlecht_Code = reader.GetStringValue("geschlecht_code");
							EwReg = reader.GetIntValue("ewreg");
							EwFrueh = reader.GetIntValue("ewfrueh");
							EwSpei = reader.GetIntValue("ewspei");
							EwKhAw = reader.GetIntValue("ewkhaw");
						}
					}
					finally
					{
						// Closes the reader even when a getter throws, before the command is
						// disposed and the connection closed.
						reader.Close();
					}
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
			return 0;
		}

		public int Update()
		{
			EprdEditDBHandler handler = new EprdEditDBHandler();

			handler.OpenDB();
			try
			{
				// The set list leaves out fk_erfasser and erstelltam, so Update never changes
				// them. geaendertam is written from GeaendertAm exactly as the caller set it.
				using (NpgsqlCommand command = new NpgsqlCommand("update eprd_widerruf set status = @status, freigegebenam = @freigegebenam, gesendetam = @gesendetam, geaendertam = @geaendertam, kkpat = @kkpat, vnrpat = @vnrpat, gebdatumpat = @gebdatumpat, geschlecht_code = @geschlecht_code, ewreg = @ewreg, ewfrueh = @ewfrueh, ewspei = @ewspei, ewkhaw = @ewkhaw where id = @id", handler.Connection))
				{
					command.Parameters.AddWithValue("@status", Status);
					command.Parameters.AddWithNullableValue("@geaendertam", GeaendertAm);
					command.Parameters.AddWithNullableValue("@freigegebenam", FreigegebenAm);
					command.Parameters.AddWithNullableValue("@gesendetam", GesendetAm);
					command.Parameters.AddWithValue("@kkpat", KKPat);
					command.Parameters.AddWithValue("@vnrpat", VNrPat);
					command.Parameters.AddWithValue("@gebdatumpat", GebDatumPat);
					command.Parameters.AddWithValue("@geschlecht_code", Geschlecht_Code);
					command.Parameters.AddWithValue("@ewreg", EwReg);
					command.Parameters.AddWithValue("@ewfrueh", EwFrueh);
					command.Parameters.AddWithValue("@ewspei", EwSpei);
					command.Parameters.AddWithValue("@ewkhaw", EwKhAw);

					command.Parameters.AddWithValue("@id", Id);
					// The affected row count is ignored, so updating an Id that does not exist
					// still returns 0, unlike Delete.
					command.ExecuteNonQuery();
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
			return 0;
		}

		public int Delete()
		{
			EprdEditDBHandler handler = new EprdEditDBHandler();

			handler.OpenDB();
			try
			{
				using (NpgsqlCommand command = new NpgsqlCommand("delete from eprd_widerruf where id = @id", handler.Connection))
				{
					command.Parameters.AddWithValue("@id", Id);
					// Zero affected rows means no row had this Id. That case is reported as -1
					// with a fixed message, and the finally block still closes the connection.
					if (command.ExecuteNonQuery() == 0)
					{
						LastErrorMessage = "Es wurden kein Datensatz gelöscht.";
						return -1;
					}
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
			return 0;
		}
		#endregion
	}
}
