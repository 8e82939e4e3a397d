using System;
using System.IO;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Copies the engine files into a folder of their own, from which the engine is reloaded, so
    /// that the original folder stays free to be updated. Dispose deletes the copy.
    /// </summary>
    internal class EngineReloadHelper : IDisposable
    {
        private readonly string engineDirectory;

        public EngineReloadHelper(string engineDirectory)
        {
            this.engineDirectory = engineDirectory;
        }

        /// <summary>
        /// The folder that MoveEngineFiles copied the engine files into.
        /// </summary>
        public string MovedDirectory { get; private set; }

        public void MoveEngineFiles()
        {
            MovedDirectory = Path.Combine(Path.GetTempPath(), "SavapiReload" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(MovedDirectory);

            foreach (var file in Directory.GetFiles(engineDirectory))
            {
                File.Copy(file, Path.Combine(MovedDirectory, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            if (MovedDirectory != null && Directory.Exists(MovedDirectory))
                Directory.Delete(MovedDirectory, true);
        }
    }
}
