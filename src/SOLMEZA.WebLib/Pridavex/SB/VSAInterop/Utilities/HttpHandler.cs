using System;
using System.Globalization;
using System.Web;

namespace Pridavex.SB.VSAInterop.Utilities
{
	/// <summary>
	/// Base of the module's HTTP handlers: typed access to the current request's parameters
	/// (query string, form, cookies); a missing or unreadable parameter gives the default.
	/// </summary>
	public abstract class HttpHandler : IHttpHandler
	{
		/// <summary>
		/// False, so the runtime creates a new handler for every request.
		/// </summary>
		public virtual bool IsReusable
		{
			get { return false; }
		}

		public abstract void ProcessRequest(HttpContext context);

		protected string GetStringParam(string name)
		{
			return GetStringParam(name, null);
		}

		protected string GetStringParam(string name, string defaultValue)
		{
			// Reads HttpContext.Current rather than the context passed to ProcessRequest.
			// Request[name] searches query string, form, cookies and server variables in that
			// order, and an empty value is returned as is.
			return HttpContext.Current.Request[name] ?? defaultValue;
		}

		/// <summary>
		/// All values of a list parameter, sent as "name[]" (jQuery) or repeated "name"
		/// </summary>
		protected string[] GetMultiStringParam(string name)
		{
			HttpRequest request = HttpContext.Current.Request;
			// When both forms are sent, "name[]" wins over "name".
			return request.Params.GetValues(name + "[]") ?? request.Params.GetValues(name) ?? new string[0];
		}

		protected int GetIntParam(string name, int defaultValue)
		{
			int value;
			// A missing, malformed or out-of-range value gives the default. Invariant culture is
			// used, with no thousands separators.
			return int.TryParse(GetStringParam(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		protected double GetDoubleParam(string name, double defaultValue)
		{
			double value;
			return double.TryParse(GetStringParam(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		protected float GetFloatParam(string name, float defaultValue)
		{
			// Values beyond float range become infinity.
			return (float)GetDoubleParam(name, defaultValue);
		}

		protected bool GetBoolParam(string name, bool defaultValue)
		{
			string value = GetStringParam(name);
			// Accepts 1/0 and true/false in any case. Anything else, including an empty value,
			// gives the default.
			if (value == "1") return true;
			if (value == "0") return false;
			bool result;
			return bool.TryParse(value, out result) ? result : defaultValue;
		}

		/// <summary>
		/// A colour sent as hex ("33FF33", "#33FF33" or "0x33FF33")
		/// </summary>
		protected int GetColorIntParam(string name, int defaultValue)
		{
			string value = GetStringParam(name);
			return value == null ? defaultValue : ParseColor(value, defaultValue);
		}

		/// <summary>
		/// The hex colours as ints, one per slice; slices without a colour get ChartDirector's
		/// palette colour for their index (Chart.DataColor + i).
		/// </summary>
		protected int[] GetColorInts(string[] colors, int count)
		{
			int[] result = new int[count];
			for (int i = 0; i < count; i++)
			{
				// Colours beyond count are ignored. An unreadable colour also falls back to the
				// palette colour for its index.
				result[i] = i < colors.Length ? ParseColor(colors[i], ChartDirector.Chart.DataColor + i) : ChartDirector.Chart.DataColor + i;
			}
			return result;
		}

		private static int ParseColor(string value, int defaultValue)
		{
			// Example: "0x33ff33" becomes "33ff33", which gives 3407667 (0x33FF33). More than 8
			// hex digits overflows and gives the default.
			value = value.Trim().TrimStart('#');
			if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				value = value.Substring(2);
			}
			int color;
			return int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out color) ? color : defaultValue;
		}
	}
}
