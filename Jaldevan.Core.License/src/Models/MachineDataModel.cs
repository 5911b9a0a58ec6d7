/*
 * Captures machine identity used to bind a license to hardware. SetMachineData fills in the
 * fingerprint, machine name and OS description. The fingerprint is the serial number of the first
 * disk whose interface is SCSI, IDE or HDC, read through WMI. Failing that, it is the MAC address
 * of the last Ethernet adapter whose name lacks "bluetooth". CompareTo compares fingerprints only.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace Jaldevan.Core.License.Models
{
	/// <summary>
	/// Machine Data Model
	/// </summary>
	public class MachineDataModel : IComparable
	{
		public string Fingerprint { get; set; } = string.Empty;

		public string MachineName { get; set; } = string.Empty;

		public string MachinePlatform { get; set; } = string.Empty;

		private const string BLUETOOTH = "bluetooth";


        public MachineDataModel() { }

        public MachineDataModel(string fingerprint, string machineName, string machinePlatform)
        {
            Fingerprint = fingerprint;
            MachineName = machineName;
            MachinePlatform = machinePlatform;
        }

        /// <summary>
        /// Get the Fingerprint of the Machine using the First HDD or Last NIC.
        /// </summary>
        public static string GetFingerprint()
		{
			// The disk serial is preferred, and the network adapter is used only when no disk
			// qualifies. An adapter with an empty address yields an empty string, which is still
			// returned.
			return GetFirstHdd() ?? GetLastNICAddress() ?? throw new InvalidOperationException("No disk drives or network interface cards detected.");
		}

        #region Public Methods

        #region IComparable Implementation

        /// <summary>
        /// Returns 0 for equal fingerprints and 1 otherwise, never a negative number. Null or
        /// another type throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
		{
			if (obj == null)
			{
				throw new ArgumentException("Machine Data CompareTo(object obj) does not accept null object inputs");
			}

			if (obj is MachineDataModel license)
			{
				return (Fingerprint == license.Fingerprint) ? 0 : 1;
			}
			throw new ArgumentException("Machine Data CompareTo(object obj) input object is not of Type MachineData");
		}

		#endregion

		public void SetMachineData()
		{
			Fingerprint = GetFingerprint();
			MachineName = Environment.MachineName;

			OperatingSystem os = Environment.OSVersion;
			// ServicePack is empty on systems without one, which leaves a trailing space.
			MachinePlatform = $"{os.Platform} {os.VersionString} {os.ServicePack}";
		}
        #endregion Public Methods

        #region Private Methods
        private static string GetFirstHdd()
		{
			// Disks are visited in the order WMI returns them, so "first" means first in that
			// enumeration.
			ManagementObjectCollection objCollection = new ManagementClass("Win32_DiskDrive").GetInstances();
			if (objCollection != null)
			{
				foreach (ManagementObject obj in objCollection.Cast<ManagementObject>())
				{
					if (obj.Properties != null)
					{
                        PropertyData prop;
                        try
                        {
							// The indexer throws when the property is absent, and that disk is
							// then skipped.
							prop = obj.Properties["InterfaceType"];
						}
                        catch 
                        {
							continue;
                        }
                        if (prop != null && prop.Value != null)
						{
							string interfaceType = prop.Value.ToString()?.Trim();
							// Other interface types, such as USB, are skipped.
							if (interfaceType == "SCSI" || interfaceType == "IDE" || interfaceType == "HDC")
							{
                                try
                                {
                                    prop = obj.Properties["SerialNumber"];
                                }
                                catch
                                {
                                    continue;
                                }
                                if (prop != null && prop.Value != null)
								{
									string serial = prop.Value.ToString()?.Trim();
									// An empty or blank serial moves the search on to the next
									// disk.
									if (!string.IsNullOrEmpty(serial))
									{
										return serial;
									}
								}
							}
						}
					}
				}
			}

			return null;
		}

		private static string GetLastNICAddress()
		{
			// Adapter names are lowercased before the bluetooth test. PhysicalAddress.ToString
			// gives hex digits with no separators.
			return NetworkInterface.GetAllNetworkInterfaces()
				.LastOrDefault(x => x.NetworkInterfaceType == NetworkInterfaceType.Ethernet && !x.Name.ToLower().Contains(BLUETOOTH))
				?.GetPhysicalAddress().ToString();
		}
		#endregion Private Methods
	}
}
