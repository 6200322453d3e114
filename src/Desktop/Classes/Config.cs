/*
 * Export formats combine as bit flags, so CSV plus XLS is 5; import picks one mode.
 */
namespace Desktop.Classes {
    [System.Flags]
    public enum AutoExportOptions
    {
        Disabled = 0,
        CSV = 1,
        XML = 2,
        XLS = 4
    }

    public enum AutoImportOptions
    {
        Disabled = 0,
        Ftp,
        Local,
        FtpAndLocal
    }
}
