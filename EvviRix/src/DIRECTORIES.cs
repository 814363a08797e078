namespace EvviRix
{
    /// <summary>
    /// Folders whose files the About panel lists with their versions.
    /// </summary>
    public enum DIRECTORIES
    {
        DIR_SYSTEM,
        DIR_DRIVERS,
        DIR_HELP,
        DIR_FILEKEEPER
    }
}
