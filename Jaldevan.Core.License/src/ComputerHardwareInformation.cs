using System;
using System.Globalization;
using System.Linq;
using System.Management;

namespace Jaldevan.Core.License
{
	/// <summary>
	/// Hardware and system facts for the diagnostic information file, read through WMI as
	/// MachineDataModel reads the disk. Each getter joins the values of every instance found, and
	/// gives an empty string when WMI has nothing or cannot be asked.
	/// </summary>
	public static class ComputerHardwareInformation
	{
		public static string GetComputerName()
		{
			return Environment.MachineName;
		}

		public static string GetProcessorInformation()
		{
			return Query("Win32_Processor", "Name");
		}

		/// <summary>Total physical memory in GB.</summary>
		public static string GetPhysicalMemory()
		{
			var bytes = Query("Win32_PhysicalMemory", "Capacity").Split(", ", StringSplitOptions.RemoveEmptyEntries).Sum(c => double.Parse(c, CultureInfo.InvariantCulture));
			return $"{bytes / (1024 * 1024 * 1024):0.##} GB";
		}

		public static string GetNoRamSlots()
		{
			return Query("Win32_PhysicalMemoryArray", "MemoryDevices");
		}

		public static string GetCurrentLanguage()
		{
			return CultureInfo.CurrentUICulture.DisplayName;
		}

		public static string GetOSInformation()
		{
			return $"{Query("Win32_OperatingSystem", "Caption")} {Query("Win32_OperatingSystem", "Version")} {Query("Win32_OperatingSystem", "OSArchitecture")}";
		}

		public static string GetHDDModelType()
		{
			return $"{Query("Win32_DiskDrive", "Model")} ({Query("Win32_DiskDrive", "InterfaceType")})";
		}

		public static string GetHDDSerialNo()
		{
			return Query("Win32_DiskDrive", "SerialNumber");
		}

		private static string Query(string wmiClass, string property)
		{
			try
			{
				using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
				{
					return string.Join(", ", searcher.Get().Cast<ManagementObject>()
						.Select(o => o[property]?.ToString()?.Trim())
						.Where(v => !string.IsNullOrEmpty(v)));
				}
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}
	}
}
