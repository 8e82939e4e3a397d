/*
 * Holds the settings that Savapi.Initialize and ReloadEngine copy into the native initialization
 * structure. Only ProductId has no default. ReloadEngine clones the initialized instance and
 * repoints its engine and VDF paths, so the stored properties stay unchanged.
 */
using System.IO;

namespace Dalrotia.SavapiNET
{
    public class SavapiGlobalInitProperties
    {
        private uint apiMajorVersion = 5;
        private uint apiMinorVersion = 3;
        /// <summary>
        /// These defaults read Savapi.SavapiSdkBinPath when the object is constructed. Set that
        /// path first, because later changes to it do not reach existing instances.
        /// </summary>
        private string engineDirectoryPath = Savapi.SavapiSdkBinPath;
        private string vdfsDirectoryPath = Savapi.SavapiSdkBinPath;
        private string avDllDirectoryPath = Savapi.SavapiSdkBinPath;
        private string keyFile = Path.Combine(Savapi.SavapiSdkBinPath,"TORVEZA.KEY");
        public uint ProductId { get; set; }

        public string KeyFileName
        {
            get { return keyFile; }
            set { keyFile = value; }
        }

        public uint ApiMajorVersion
        {
            get { return apiMajorVersion; }
            set { apiMajorVersion = value; }
        }

        public uint ApiMinorVersion
        {
            get { return apiMinorVersion; }
            set { apiMinorVersion = value; }
        }

        public string EngineDirectoryPath
        {
            get { return engineDirectoryPath; }
            set { engineDirectoryPath = value; }
        }

        public string VdfsDirectoryPath
        {
            get { return vdfsDirectoryPath; }
            set { vdfsDirectoryPath = value; }
        }

        public string AvDllDirectoryPath
        {
            get { return avDllDirectoryPath; }
            set { avDllDirectoryPath = value; }
        }

        /// <summary>
        /// A shallow copy is enough here because every field is a uint or an immutable string.
        /// </summary>
        public SavapiGlobalInitProperties Clone()
        {
            return (SavapiGlobalInitProperties)MemberwiseClone();
        }
    }
}
