/*
 * Declares plain data types for talking to an update service. Request parts name an application by
 * uuid and Version. Response parts carry an application's status and its active part, and download
 * responses carry a file's bytes with its md5 and size. Credential pairs a machine id with a
 * release Mode. The types hold fields only and have no behaviour.
 */
using System;
using System.Runtime.InteropServices;

namespace RecoverySD.UpdateService
{
	public enum ApplicationStatus
	{
		NewVersion = 0,
		NoUpdate = 1,
		UnknownApplication = 2
	}

	public enum AuthStatus
	{
		Success = 0,
		InvalidMashineId = 1,
		AccessDenied = 2
	}

	public enum InstallerType
	{
		Full = 0, 
		Patch = 1
	}

	public enum Mode
	{
		Common = 0,
		Release = 1,
		Prerelease = 2,
		Testing = 3
	}
		
	/// <summary>
	/// Inside RecoverySD.UpdateService, the name Application refers to this struct rather than
	/// System.Windows.Application.
	/// </summary>
	public struct Application
	{
		public string applicationname;
		public ApplicationPart applicationpart;
		public Guid uuid;
	}

	public struct ApplicationPart
	{
		public Version version;
		public InstallerType installertype;
		public string shortcomment;
		public bool isactive;
		public ApplicationPartFile applicationpartfile;
		public UInt32 size;
		public UInt32 unpackedsize;
	}

	public struct ApplicationPartFile
	{
		public string publicfilepath;
		public string md5;
		public UInt32 size;
		public string filetype;
		public Guid attachmentUUID;
	}

	public struct Credential
	{
		public string mashineid;
		public Mode mode;
	}

	public struct DownloadUpdateRequestPart
	{
		public Version version;
		public Guid uuid;
	}

	public struct DownloadUpdateResponseFile
	{
		public Guid uuid;
		public string name;
		
		public string md5;
		public Int32 size;
		/// <summary>
		/// Holds the raw bytes of the downloaded file; md5 and size describe them.
		/// </summary>
		public byte[] file;
	}

	public struct UpdateInfoRequestPart
	{
		public Version version;
		public Guid uuid;
	}

	public struct UpdateInfoResponsePart
	{
		public Application appliation;
		public ApplicationStatus applicationstatus;
		public Guid uuid;
	}

	/// <summary>
	/// Inside this namespace, Version refers to this four-part unsigned struct rather than
	/// System.Version. It defines no ordering or comparison.
	/// </summary>
	public struct Version
	{
		public UInt32 major;
		public UInt32 minor;
		public UInt32 maintanence;
		public UInt32 build;
	}
}
