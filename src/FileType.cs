namespace MisaRel
{
    /// <summary>
    /// Which flash file could not be opened, for FileUnauthorizedAccess.
    /// </summary>
    public enum FileType
    {
        MASTER,
        SLAVE
    }
}
