using System;
using System.IO;

namespace RecoverySD.Tests
{
    /// <summary>
    /// A fresh folder made the current directory for one test, as MediaCreater does before it
    /// runs an item's PreInstall actions. Tests that use it share one collection, so they never
    /// change the current directory at the same time.
    /// </summary>
    public sealed class WorkDir : IDisposable
    {
        readonly string previous = Directory.GetCurrentDirectory();

        public string Root { get; } = Directory.CreateTempSubdirectory("recoverysd").FullName;

        public WorkDir()
        {
            Directory.SetCurrentDirectory(Root);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(Root, true);
        }
    }
}
