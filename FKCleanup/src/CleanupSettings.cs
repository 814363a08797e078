using System;

namespace FKCleanup
{
    /// <summary>
    /// Basically a PurgeTarget object, but uses strings so there's no marshalling problems in
    /// C#.
    /// </summary>
    public class CleanupSettings
    {
        public EvviRix.FKTarget xTarget;
        public bool bExists;
        public bool bDelete;
        public bool bIsOFP;
        public string sVerDirectory = "";
        /// <summary>
        /// MinValue marks that no age cutoff or deletion time has been set.
        /// </summary>
        public DateTime dAgeUtc = System.DateTime.MinValue;
        public DateTime dDeleted = System.DateTime.MinValue;
        public uint iDeleted;
        public long iBytesDeleted;
        public int iKeep;
        /// <summary>
        /// The current version is kept by default.
        /// </summary>
        public bool bKeepCurrent = true;
        public string sErrorMessage = "";

        public CleanupSettings()
        {
        }
    }
}
