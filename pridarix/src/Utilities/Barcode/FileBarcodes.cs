/*
 * Holds the result of scanning one image file, as serialized to JSON: file name, barcodes found,
 * errors, scan duration and image size.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace pridarix.Utilities.Barcode
{
	[JsonObject(MemberSerialization.OptIn)]
	public class FileBarcodes
	{
		/// <summary>
		/// Not serialized; only the file name derived from it reaches the JSON.
		/// </summary>
		public string FilePath { get; }

		[JsonProperty("fileName")]
		public string FileName => Path.GetFileName(FilePath);

		/// <summary>
		/// Left out of the JSON while it is null, which is how readers report a scan with no
		/// errors.
		/// </summary>
		[JsonProperty("errors", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string[] Errors { get; set; }

		[JsonProperty("barcodes")]
		public List<BarcodeItem> Barcodes { get; }

		[JsonProperty("duration")]
		public TimeSpan Duration { get; set; }

		[JsonProperty("imageSize")]
		public Size Size { get; set; }

		public FileBarcodes(string filePath, BarcodeItem[] barcodes = null)
		{
			FilePath = filePath;
			Barcodes = new List<BarcodeItem>();
			// A null or empty argument still leaves an empty list, so Barcodes is never null.
			if (barcodes != null && barcodes.Length > 0)
				Barcodes.AddRange(barcodes);
		}
	}
}
