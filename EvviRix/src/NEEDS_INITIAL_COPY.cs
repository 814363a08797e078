using System;

namespace EvviRix
{
    /// <summary>
    /// What a target still needs copied in full, stored as a number in Targets.NeedsInitialCopy; also
    /// says what a file-list invalidation asks for. A new policy target gets All (3).
    /// </summary>
    [Flags]
    public enum NEEDS_INITIAL_COPY
    {
        None = 0,
        Continuous = 1,                     // the protected files
        OFP = 2,                            // the open-file content
        All = Continuous | OFP,
        ALWAYS_COPY_SINCE_SCHEDULED = 4,
        CLEAN_TARGETS = 8,
        SINGLE_CHANGES = 16,
        // Other names the callers use for the same values.
        NO = None,
        NEVER_COPY = None,
        FILES = Continuous,
        CONTENT = OFP,
        YES_ASAP = OFP,
        CONTENT_THEN_FILES = All,
        ALWAYS_COPY = All
    }
}
