namespace Desktop.Classes
{
    /// <summary>
    /// The underlying values follow declaration order, starting at 0 for Disabled. The names after
    /// AdminSettings are the other names the services use for the same values.
    /// </summary>
    public enum AutoImportOptions
    {
        Disabled,
        Ftp,
        Local,
        NetWork,
        SensWeb,
        FtpAndLocal,
        /// <summary>
        /// An FTP source whose directory may carry AdminSettings.dat.
        /// </summary>
        AdminSettings,
        None = Disabled,
        MigratedImport = Ftp,
        Folder = Local,
        LocalResource = Local,
        Directory = NetWork,
        LocalResource2 = NetWork,
        Sense2 = SensWeb,
        SensWebImport = SensWeb,
        FTP = AdminSettings
    }
}
