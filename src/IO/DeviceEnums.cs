/*
 * Holds the enums used to build Windows device I/O control codes and to move file pointers.
 * Access, transfer method and device type fill the fields of a control code, as SDFunctions does
 * with DeviceControlCode. MoveMethod values match the FILE_BEGIN, FILE_CURRENT and FILE_END
 * origins.
 */
namespace RecoverySD.IO
{
	public enum DeviceAccess
	{
		Any = 0,
		/// <summary>
		/// Any and Special share the value 0, matching FILE_ANY_ACCESS and FILE_SPECIAL_ACCESS.
		/// </summary>
		Special = 0,
		Read = 1,
		Write = 2
	}

	public enum DeviceMethod
	{
		/// <summary>
		/// Buffered means the I/O manager copies input and output through a system buffer.
		/// GetDriveNumber uses this method.
		/// </summary>
		Buffered = 0,
		InDirect = 1,
		OutDirect = 2,
		Neither = 3
	}

	public enum DeviceType
	{
		Bepp = 1,
		CDRom = 2,
		CDRomFileSystem = 3,
		Controller = 4,
		DataLink = 5,
		Dfs = 6,
		Disk = 7,
		DiskFileSystem = 8,
		FileSystem = 9,
		InportPort = 10,
		Keyboard = 11,
		Mailslot = 12,
		MidiIn = 13,
		MidiOut = 14,
		Mouse = 15,
		MultiUncProvider = 16,
		NamedPipe = 17,
		Network = 18,
		NetworkBrowser = 19,
		NetworkFileSystem = 20,
		Null = 21,
		ParallelPort = 22,
		PhysicalNetcard = 23,
		Printer = 24,
		Scanner = 25,
		SerialMousePort = 26,
		SerialPort = 27,
		Screen = 28,
		Sound = 29,
		Streams = 30,
		Tape = 31,
		TapeFileSystem = 32,
		Transport = 33,
		Unknown = 34,
		Video = 35,
		VirtualDisk = 36,
		WaveIn = 37,
		WaveOut = 38,
		Port8042 = 39,
		NetworkRedirector = 40,
		Battery = 41,
		BusExtender = 42,
		Modem = 43,
		Vdm = 44,
		/// <summary>
		/// MassStorage (0x2D) is the device type used for IOCTL_STORAGE_GET_DEVICE_NUMBER.
		/// </summary>
		MassStorage = 45,
		Smb = 46,
		KS = 47,
		Changer = 48,
		Smartcard = 49,
		Acpi = 50,
		Dvd = 51,
		FullscreenVideo = 52,
		DfsFileSystem = 53,
		DfsVolume = 54,
		Serenum = 55,
		TermSrv = 56,
		Ksec = 57,
		Fips = 58,
		Infiniband = 59,
		/// <summary>
		/// No names are declared between 59 and 86, so casts of those numbers give unnamed values.
		/// </summary>
		Volume = 86
	}

	public enum MoveMethod
	{
		FileBegin = 0,
		FileCurrent = 1,
		FileEnd = 2
	}
}
