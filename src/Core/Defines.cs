/*
 * Declares the callback type that receives a ProgressInfo for progress-bar updates.
 */
namespace RecoverySD.Core
{
	public delegate void CallBackProgressBar(ProgressInfo pi);
}
