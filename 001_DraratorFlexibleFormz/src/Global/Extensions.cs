using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text;
using Drarator.FlexibleFormz.WebToolzServices;

namespace Drarator.FlexibleFormz.Global
{
	public static class Extensions
	{
		/// <summary>
		/// The public fields of T as CSV: a header line of field names, then one line per object, joined by separator.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="separator"></param>
		/// <param name="objectlist"></param>
		/// <returns></returns>
		public static string ToCsv<T>(string separator, IEnumerable<T> objectlist)
		{
			Type t = typeof(T);
			// Only public fields are written. Properties, such as the auto-properties in
			// JsonClasses, give no columns.
			FieldInfo[] fields = t.GetFields();

			string header = String.Join(separator, fields.Select(f => f.Name).ToArray());

			StringBuilder csvdata = new StringBuilder();
			csvdata.AppendLine(header);

			foreach (var o in objectlist)
				csvdata.AppendLine(ToCsvFields(separator, fields, o));

			return csvdata.ToString();
		}

		/// <summary>
		/// One CSV line: the given fields of o joined by separator; null values are empty, values holding the separator, a quote or a line break are quoted.
		/// </summary>
		/// <param name="separator"></param>
		/// <param name="fields"></param>
		/// <param name="o"></param>
		/// <returns></returns>
		public static string ToCsvFields(string separator, FieldInfo[] fields, object o)
		{
			StringBuilder line = new StringBuilder();

			foreach (var f in fields)
			{
				if (line.Length > 0)
					line.Append(separator);

				var fieldValue = f.GetValue(o);

				if (fieldValue != null)
				{
					var value = fieldValue.ToString();
					// With separator ",": a,b becomes "a,b", and a"b becomes "a""b". Values
					// holding neither go out as they are.
					if (value.Contains(separator) || value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
						value = "\"" + value.Replace("\"", "\"\"") + "\"";
					line.Append(value);
				}
			}

			return line.ToString();
		}

		/// <summary>
		/// This takes a C# name value pair and returns an array of key value pairs
		/// </summary>
		/// <param name="nvc"></param>
		/// <returns></returns>
		public static ZenKeyValuePair[] ToZenKeyValuePair(this NameValueCollection nvc)
		{
			// The array is sized to the total of values, not keys. A key can repeat with several
			// values, e.g. a=[1,2], b=[3] gives 3 pairs in key order.
			var list = new ZenKeyValuePair[nvc.AllKeys.Sum(k => nvc.GetValues(k).Length)];
			int i = 0;
			foreach (var pair in nvc.AllKeys.SelectMany(nvc.GetValues, (k, v) => new { key = k, value = v }))
			{
				list[i] = new ZenKeyValuePair()
				{
					Key = pair.key,
					Value = pair.value
				};
				i++;
			}
			return list;
		}

		/// <summary>
		/// This takes a C# dictionary and returns an array of key value pairs
		/// </summary>
		/// <param name="dic"></param>
		/// <returns></returns>
		public static ZenKeyValuePair[] ToZenKeyValuePair(this Dictionary<string, string> dic)
		{
			var list = new ZenKeyValuePair[dic.Count];
			int i = 0;
			// Pairs come out in the dictionary's enumeration order, which Dictionary does not
			// guarantee.
			foreach (var d in dic)
			{
				list[i] = new ZenKeyValuePair()
				{
					Key = d.Key,
					Value = d.Value
				};
				i++;
			}
			return list;
		}
	}
}
