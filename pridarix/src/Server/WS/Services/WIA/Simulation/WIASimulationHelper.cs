/*
 * Maps device ids of the form driver/profile to simulation drivers and runs them. The static
 * members split an id at its first '/', look up the driver part through WIASimulationFactory, and
 * create an instance with the profile set. An instance then calls the driver's Scan, moves each
 * resulting file to a temp name for its batch, and adds one ScannedItem per file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belmeto.Wia;
using Belmeto.Wia.Api;
using log4net;
using System.IO;

namespace pridarix.Server.WS.Services.WIA.Simulation
{
	internal class WIASimulationHelper
	{
		private static readonly ILog Log =
			LogManager.GetLogger(nameof(WIASimulationHelper));

		private readonly int _batchId;
		
		public IWIASimulation Driver { get; }

		public static DeviceList.Item[] GetCompositeDeviceList() =>
			WIASimulationFactory.CreateDriverInstances()
				.SelectMany(d => d.AdditionalDeviceItems())
				.ToArray();

		/// <summary>
		/// Returns null when the id has no '/' or the factory finds no type for its driver part.
		/// </summary>
		public static IWIASimulation TryCreate(string deviceId)
		{
			if (string.IsNullOrEmpty(deviceId))
				throw new ArgumentException("Value cannot be null or empty.", nameof(deviceId));

			var driverType = TryFind(deviceId, out var profileName);

			IWIASimulation driver = null;
			if (driverType != null)
			{
				driver = WIASimulationFactory.Create(driverType);
				driver.Profile = profileName;
			}

			return driver;
		}

		public static Type TryFind(string deviceId) => TryFind(deviceId, out _);

		public static Type TryFind(string deviceId, out string profileName)
		{
			if (string.IsNullOrEmpty(deviceId)) 
				throw new ArgumentException("Value cannot be null or empty.", nameof(deviceId));
			
			Type driverType = null;
			if (GetDriverId(deviceId, out var driverId, out profileName))
			{
				driverType = WIASimulationFactory.TryFindType(driverId);
			}

			return driverType;
		}

		/// <summary>
		/// Splits at the first '/' only: "NAPS2/a/b" gives driver "NAPS2" and profile "a/b". An id
		/// without '/' returns false with both outs null.
		/// </summary>
		public static bool GetDriverId(string deviceId, out string driverId, out string profileName)
		{
			if (string.IsNullOrEmpty(deviceId))
				throw new ArgumentException("Value cannot be null or empty.", nameof(deviceId));

			var parts = deviceId.Split(new[] { '/' }, 2);
			if (parts.Length == 2)
			{
				driverId = parts[0];
				profileName = parts[1];
				return true;
			}

			driverId = null;
			profileName = null;
			return false;
		}

		public WIASimulationHelper(IWIASimulation driver, int batchId)
		{
			if (driver == null) throw new ArgumentNullException(nameof(driver));
			// Profile must already be set, as TryCreate does.
			if (driver.Profile == null) throw new ArgumentNullException("Profile");
			
			_batchId = batchId;
			Driver = driver;
		}

		public void Execute(List<ScannedItem> resultItems)
		{
			Log.Debug("Invoke external scan driver with profile " + Driver.Profile);
			var jpegFiles = Driver.Scan();
			Log.DebugFormat("External scan result with {0} images", jpegFiles.Length);
			foreach (var jpegFile in jpegFiles)
			{
				// The format comes from the file name and defaults to JPEG; "-external" is added
				// to the temp name.
				var wiaImageFormat = WiaImageFormat.FindByName(jpegFile) ?? WiaImageFormat.Jpeg;
				var tempFilename = WIAHelper.GetTempFileName(wiaImageFormat,
					_batchId, "-external");

				// Any leftover file at the target is removed first, since File.Move fails when the
				// destination exists.
				File.Delete(tempFilename);
				
				try
				{
					Log.Debug("Move " + Path.GetFileName(jpegFile) + " to " + tempFilename + "...");
					File.Move(jpegFile, tempFilename);
				}
				catch (Exception ex)
				{
					// If the move fails, the file is copied with overwrite and the source deleted.
					// A failure here propagates out, leaving the items already added in
					// resultItems.
					Log.Debug("Move failed: " + ex.Message);
					Log.Debug("Copy " + Path.GetFileName(jpegFile) + " to " + tempFilename + "...");
					File.Copy(jpegFile, tempFilename, true);
					Log.Debug("Delete " + Path.GetFileName(jpegFile) + "...");
					File.Delete(jpegFile);
				}

				Log.Debug("Create ScannedItem...");
				var scannedItem = new ScannedItem(tempFilename);
				resultItems.Add(scannedItem);
			}
			
            Log.Debug("External scan completed");
		}
	}
}
