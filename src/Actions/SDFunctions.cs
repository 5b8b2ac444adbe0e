/*
 * Prepares the SD card whose drive letter is held in the App's SDPath. It reads the physical disk
 * number behind that volume, formats the volume as FAT32 through the WMI Win32_Volume Format
 * method, and then marks the first MBR partition entry as active on that physical disk. The disk
 * number is read before formatting through the volume handle, and MakeActive then opens
 * \\.\PhysicalDriveN with that number.
 */
using System;
using System.Windows;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.IO;
using System.Management;
using System.Security.Principal;
using RecoverySD.IO;

namespace RecoverySD.Actions
{
	public static class SDFunctions
	{
		public static void PrepareSD(System.Collections.Specialized.StringDictionary param)
		{
			App app = Application.Current as App;

			uint drivenum = GetDriveNumber(app.SDPath);

			// A failed format throws, so the MBR is left unchanged.
			if (!FormatDrive(app.SDPath))
				throw new Exception("Start formating failed.");

			MakeActive(drivenum);
		}

		static bool FormatDrive(string driveLetter)
		{
			string format = "FAT32";
			bool quickFormat = true;		// For large disks this should be always set to 'true'
			int clusterSize = 0x1000;		// 4k
			string label = "Recovery";
			bool enableCompression = false;

			// Only the bare "X:" form is accepted. "E:" passes, while "E:\" or "EE" return false
			// before any WMI query is built.
			if (driveLetter.Length != 2 || driveLetter[1] != ':' || !Char.IsLetter(driveLetter[0]))
				return false;

			ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Volume WHERE DriveLetter = '" + driveLetter + "'");

			// Format answers 0 on success; no matching volume is a failure too
			var formatted = false;
			foreach (ManagementObject vi in searcher.Get())
			{
				// The arguments are positional: file system, quick flag, cluster size of 4096,
				// volume label, compression.
				if (Convert.ToUInt32(vi.InvokeMethod("Format", new object[] { format, quickFormat, clusterSize, label, enableCompression })) != 0)
					return false;
				formatted = true;
			}
			return formatted;
		}
		/// <summary>
		/// Reports whether the current Windows identity belongs to the built-in Administrators
		/// role.
		/// </summary>
		static bool IsAdministrator()
		{
			var identity = WindowsIdentity.GetCurrent();
			var principal = new WindowsPrincipal(identity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Field order and widths match the Windows STORAGE_DEVICE_NUMBER structure. DeviceNumber
		/// is the N used in PhysicalDriveN.
		/// </summary>
		private struct STORAGE_DEVICE_NUMBER
		{
			public UInt32 DeviceType;
			public UInt32 DeviceNumber;
			public UInt32 PartitionNumber;
		};

		static UInt32 GetDriveNumber(string drive)
		{
			// Mass-storage type with function 0x420, buffered transfer and any-access builds
			// IOCTL_STORAGE_GET_DEVICE_NUMBER.
			DeviceControlCode IOCTL_STORAGE_GET_DEVICE_NUMBER = new DeviceControlCode(
				deviceType: DeviceType.MassStorage,
				function: 0x420,
				deviceMethod: DeviceMethod.Buffered,
				deviceAccess: DeviceAccess.Any
			);

			// "\\.\" plus "E:" opens the volume device itself rather than a path on it.
			using var handle = DeviceIO.OpenDevice("\\\\.\\" + drive, FileAccess.ReadWrite, FileShare.ReadWrite);
			return DeviceIO.GetObject<STORAGE_DEVICE_NUMBER>(handle, IOCTL_STORAGE_GET_DEVICE_NUMBER).DeviceNumber;
		}

		static void MakeActive(UInt32 drivenum)
		{
			using var handle = DeviceIO.OpenDevice("\\\\.\\PhysicalDrive" + drivenum.ToString(), FileAccess.ReadWrite);

			// The first 512-byte sector is the MBR. A null result is turned into a Win32Exception
			// that carries the last OS error.
			var mbr = DeviceIO.Read(handle, 512);
			if (mbr == null)
				throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

			// Offset 0x1BE is the first partition entry, and its first byte is the boot indicator,
			// where 0x80 means active. The seek back to 0 is needed because the read moved the
			// position to 512.
			if (mbr[0x1BE] != 0x80)
			{
				mbr[0x1BE] = 0x80;

				DeviceIO.Seek(handle, 0, MoveMethod.FileBegin);
				DeviceIO.Write(handle, mbr);
			}
		}
	}
}
