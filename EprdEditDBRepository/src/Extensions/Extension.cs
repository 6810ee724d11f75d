/*
 * Extension methods that read typed column values by column name from an NpgsqlDataReader, and add
 * parameters to an NpgsqlParameterCollection with null mapped to DBNull. Each nullable getter
 * checks for DBNull.Value before casting and returns null in that case. Each non-nullable getter
 * casts directly. WiderrufModel uses these methods to fill its properties from a row and to bind
 * its optional timestamps.
 */
using Npgsql;
using System;

namespace EprdEditDBRepository.Extensions
{
	public static class Extension
	{
		#region Int
		public static int GetIntValue(this NpgsqlDataReader reader, string columnName)
		{
			// The cast is an unboxing, so a NULL column (DBNull.Value) or a value boxed as any
			// type other than int throws InvalidCastException. Use GetNullableIntValue for columns
			// that may be NULL.
			return (int)reader[columnName];
		}

		public static int? GetNullableIntValue(this NpgsqlDataReader reader, string columnName)
		{
			if (reader[columnName] == DBNull.Value)
				return null;
			return (int?)reader[columnName];
		}
		#endregion

		#region String
		public static string GetStringValue(this NpgsqlDataReader reader, string columnName)
		{
			if (reader[columnName] == DBNull.Value)
				return null;

			return (string)reader[columnName];
		}
		#endregion

		#region Datum

		public static DateTime GetDateTimeValue(this NpgsqlDataReader reader, string columnName)
		{
			return (DateTime)reader[columnName];
		}

		public static DateTime? GetNullableDateTimeValue(this NpgsqlDataReader reader, string columnName)
		{
			if (reader[columnName] == DBNull.Value)
			{
				return null;
			}

			return (DateTime?)reader[columnName];
		}
		#endregion

		#region Float

		public static float GetFloatValue(this NpgsqlDataReader reader, string columnName)
		{
			// Unboxing needs the exact boxed type, so a column whose reader value is a double or
			// decimal throws here rather than being converted.
			return (float)reader[columnName];
		}

		public static float? GetNullableFloatValue(this NpgsqlDataReader reader, string columnName)
		{
			if (reader[columnName] == DBNull.Value)
			{
				return null;
			}

			return (float?)reader[columnName];
		}
		#endregion

		#region Double
		public static double GetDoubleValue(this NpgsqlDataReader reader, string columnName)
		{
			return (double)reader[columnName];
		}

		public static double? GetNullableDoubleValue(this NpgsqlDataReader reader, string columnName)
		{
			if (reader[columnName] == DBNull.Value)
			{
				return null;
			}

			return (double?)reader[columnName];
		}
		#endregion

		#region Decimal
		public static decimal GetDecimalValue(this NpgsqlDataReader reader, string columnName)
		{
			return (decimal)reader[columnName];
		}

		public static decimal? GetNullableDecimalValue(this NpgsqlDataReader reader, string columnName)
		{
			if (reader[columnName] == DBNull.Value)
			{
				return null;
			}

			return (decimal?)reader[columnName];
		}
		#endregion

		public static void AddWithNullableValue(this NpgsqlParameterCollection collection,
			string paramName, object value)
		{
			// A Nullable<T> without a value boxes to null. An unset DateTime? from WiderrufModel
			// therefore arrives here as null and is sent as DBNull.Value, which the database
			// stores as SQL NULL.
			if (value == null)
			{
				collection.AddWithValue(paramName, DBNull.Value);
			}
			else
			{
				collection.AddWithValue(paramName, value);
			}
		}
	}
}
