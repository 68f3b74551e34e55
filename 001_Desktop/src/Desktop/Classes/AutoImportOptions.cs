namespace Desktop.Classes
{
    /// <summary>
    /// The underlying values follow declaration order, starting at 0 for Disabled.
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
        AdminSettings
    }
}
