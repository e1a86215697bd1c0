/*
 * Carries a device's details as strings for Json.NET, which reads and writes each property under
 * the snake_case key named in its JsonProperty attribute. The capi version, id, OS, SDK, model,
 * manufacturer, free space and ABIs are all plain strings, free space included.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
	[ExcludeFromCodeCoverage]
	internal class AboutDeviceInfo
	{
		[JsonProperty(PropertyName = "capi_version")]
		public string CapiVersion { get; set; }

		[JsonProperty(PropertyName = "device_id")]
		public string DeviceId { get; set; }

		[JsonProperty(PropertyName = "device_os")]
		public string DeviceOS { get; set; }

		[JsonProperty(PropertyName = "device_sdk")]
		public string DeviceSdk { get; set; }

		[JsonProperty(PropertyName = "device_model")]
		public string DeviceModel { get; set; }

		[JsonProperty(PropertyName = "device_manufacturer")]
		public string DeviceManufacturer { get; set; }

		[JsonProperty(PropertyName = "device_freespace")]
		public string DeviceFreeSpace { get; set; }

		[JsonProperty(PropertyName = "device_abis")]
		public string DeviceAbis { get; set; }
	}
}
