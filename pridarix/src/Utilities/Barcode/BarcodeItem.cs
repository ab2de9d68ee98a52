/*
 * One decoded barcode as it is serialized to JSON: the format as an enum name, the text, and an
 * optional SVG outline under "d".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace pridarix.Utilities.Barcode
{
	[JsonObject(MemberSerialization.OptIn)]
	public class BarcodeItem
	{
		[JsonProperty("format")]
		[JsonConverter(typeof(StringEnumConverter))]
		public BarcodeType Format { get; }

		[JsonProperty("text")]
		public string Text { get; }

		/// <summary>
		/// Uses the key "d", the name of the SVG path data attribute; a reader sets it after
		/// construction when point data is available.
		/// </summary>
		[JsonProperty("d")]
		public string SvgPath { get; set; }

		/// <summary>
		/// Text must be non-empty, so a reader that gets a null value throws here.
		/// </summary>
		public BarcodeItem(BarcodeType format, string text)
		{
			if (string.IsNullOrEmpty(text))
				throw new System.ArgumentException(@"Value cannot be null or empty.", nameof(text));

			Format = format;
			Text = text;
		}

		public override string ToString()
		{
			return $"[{Format}]: {Text}";
		}
	}
}
