/*
 * Declares shared enums: the view states, the action names a step can use, and the places an
 * application can be installed to.
 */
using System.Windows;
using System.Windows.Controls;

using RecoverySD.Actions;
using RecoverySD.Core;
using RecoverySD.IO;

namespace RecoverySD
{
	public enum eViewState
	{
		eInit,
		eSelectProduct,
		eSelectBranch,
		eSelectMedia,
		eSelectMediaNoMediaAvailable,
		eReadyToStartCreation,
		eCreating_Downloading,
		eCreating_DownloadingFailed,
		eCreating_Preparing,
		eCreating_PreparingFailed,
		eCreating_Copying,
		eCreating_CopyingFailed,
		eCreatingSuccessfull,
	};

	/// <summary>
	/// Several member names match static methods in RecoverySD.Actions that take a
	/// StringDictionary, such as SplitFirmware, PrepareSD, UnzipFile and UnzipAll.
	/// </summary>
	public enum ActionFunction
	{
		DummyAction,
		ExternalAction,
		PrepareSD,
		PrepareMMC,
		UnzipFile,
		UnzipAll,
		CopyFile,
		CopyAll,
		CopyDir,
		SplitFirmware

	}

	public enum AppDestination
	{
		InstallDir,
		SDroot
	}
}
