/*
 * Reflection helpers that list an object's public instance properties as a dictionary or as
 * name=value lines. The properties come from the static type T, not from the runtime type.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace elrevio
{
	public static class ObjectExtensions
	{
		public static IDictionary<string, object> ToInfoDictionary<T>(this T obj)
		{
			var result = new Dictionary<string, object>();

			// A throwing getter aborts the whole call, and an indexer property throws because no
			// index arguments are passed.
			PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (var prop in properties)
			{
				result.Add(prop.Name, prop.GetValue(obj, null));
			}

			return result;
		}

		public static string ToInfoString<T>(this T obj)
		{
			var result = new StringBuilder();

			PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (var prop in properties)
			{
				result.AppendLine(string.Format("{0}={1}", prop.Name, prop.GetValue(obj, null)));
			}

			return result.ToString();
		}
	}
}
