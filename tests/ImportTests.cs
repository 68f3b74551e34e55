/*
 * Runs the Syrevex imports on temporary folders and on FTP and HTTP servers from TestServer, then
 * checks each sensor's data through TestUtil.Visits. Syrevex keeps its settings and sensor list in
 * static state, so the constructor gives every test a fresh working directory and reloads
 * settings. AdminSettings writes a settings file with one FTP entry and a chosen interval, which
 * shows whether an import took settings along with the data.
 */
using System;
using System.IO;
using System.Linq;
using Desktop.Classes;
using Shared;
using Xunit;

/// <summary>
/// The imports as the services call them: Syrevex on the working directory of the config file.
/// </summary>
public class ImportTests
{
    public ImportTests()
    {
        TestUtil.FreshWorkDir();
        Syrevex.LoadSettings();
    }

    private static void AdminSettings(string path, int interval)
    {
        // The settings object is built on its own throwaway file; SaveFTPSetting then writes it to
        // the path the import reads.
        Settings admin = new Settings(Path.Combine(TestUtil.NewDir(), "admin.xml"));
        admin.ftpInfos.Add(new FtpInfo { Type = AutoImportOptions.Ftp, Host = "admin-host", Directory = "in" });
        admin.ftpInterval = interval;
        admin.SaveFTPSetting(path);
    }

    [Fact]
    public void FolderImportMergesEachArchiveIntoItsSensor()
    {
        string share = TestUtil.NewDir();
        // Two archives for different serials, with 5 and 9 visits, each expected in the sensor of
        // its own serial.
        TestUtil.Archive(Path.Combine(share, "shop1.syrevex"), 1111111, new DateTime(2026, 12, 1), 5);
        TestUtil.Archive(Path.Combine(share, "shop2.syrevex"), 2222222, new DateTime(2026, 12, 2), 9);
        AdminSettings(Path.Combine(share, "AdminSettings.dat"), 300);
        File.WriteAllText(Path.Combine(share, "broken.syrevex"), "not an archive");

        // A broken archive is reported after the others are imported.
        Assert.ThrowsAny<InvalidDataException>(() => Syrevex.LocalResourceImport(share, null));
        Assert.Equal(5, TestUtil.Visits(1111111));
        Assert.Equal(9, TestUtil.Visits(2222222));
        // Both new sensors join the first group, and the first sensor in the list holds 1 record.
        Assert.Equal(new[] { "1111111", "2222222" }, Syrevex.CurrentSettings.m_Groups[0].m_Sensors.Select(s => s.m_Serial).OrderBy(s => s));
        Assert.Equal(1u, Syrevex.sensorsList[0].m_Records);
        // Admin settings are taken only for a logged-in user.
        Assert.Equal(600, Syrevex.CurrentSettings.ftpInterval);
        // The broken file is removed so the second import runs through; with a logged-in user it
        // takes the interval 300.
        File.Delete(Path.Combine(share, "broken.syrevex"));
        Syrevex.LocalResourceImport(share, new User { m_Login = "admin" });
        Assert.Equal(300, Syrevex.CurrentSettings.ftpInterval);
    }

    [Fact]
    public void FtpImportMergesEachArchiveIntoItsSensor()
    {
        string root = TestUtil.NewDir();
        Directory.CreateDirectory(Path.Combine(root, "in"));
        TestUtil.Archive(Path.Combine(root, "in", "shop1.syrevex"), 1111111, new DateTime(2026, 12, 1), 5);
        TestUtil.Archive(Path.Combine(root, "in", "shop2.syrevex"), 2222222, new DateTime(2026, 12, 2), 9);
        using (TestServer ftp = TestServer.Ftp(root, "user", "secret"))
        {
            Syrevex.FtpImport(ftp.Host, "user", "secret", "in", true);
        }
        // These checks run after the server is disposed, so the import has finished inside the
        // call.
        Assert.Equal(5, TestUtil.Visits(1111111));
        Assert.Equal(9, TestUtil.Visits(2222222));
    }

    [Fact]
    public void AdminSettingsComeFromTheFtpDirectory()
    {
        string root = TestUtil.NewDir();
        Directory.CreateDirectory(Path.Combine(root, "in"));
        Directory.CreateDirectory(Path.Combine(root, "empty"));
        TestUtil.Archive(Path.Combine(root, "in", "shop1.syrevex"), 1111111, new DateTime(2026, 12, 1), 5);
        AdminSettings(Path.Combine(root, "in", "AdminSettings.dat"), 120);
        using (TestServer ftp = TestServer.Ftp(root, "user", "secret"))
        {
            FtpInfo entry = new FtpInfo { Type = AutoImportOptions.AdminSettings, Host = ftp.Host, Directory = "in", Login = "user", Password = "secret", Passive = true };
            // This is true only for the directory that holds the settings file, reached with the
            // right password. An empty directory or a wrong password gives false rather than an
            // exception.
            Assert.True(Syrevex.FtpSettingsExist(entry));
            Assert.False(Syrevex.FtpSettingsExist(new FtpInfo { Host = ftp.Host, Directory = "empty", Login = "user", Password = "secret", Passive = true }));
            Assert.False(Syrevex.FtpSettingsExist(new FtpInfo { Host = ftp.Host, Directory = "in", Login = "user", Password = "wrong", Passive = true }));

            // The last assert shows that this download also imports the archive next to the
            // settings file: 5 visits.
            Syrevex.DownloadSettingsWithFtp(new User { m_Login = "admin" }, entry);
        }
        Assert.Equal("admin-host", Syrevex.CurrentSettings.ftpInfos.Single().Host);
        Assert.Equal(120, Syrevex.CurrentSettings.ftpInterval);
        Assert.Equal(5, TestUtil.Visits(1111111));
    }

    [Fact]
    public void SensWebImportTakesTheAccountsArchive()
    {
        string root = TestUtil.NewDir();
        Directory.CreateDirectory(Path.Combine(root, "data"));
        TestUtil.Archive(Path.Combine(root, "data", "shop.syrevex"), 3333333, new DateTime(2026, 12, 3), 4);
        using (TestServer http = TestServer.Http(root))
        {
            // The FtpInfo's host, directory and account drive an HTTP fetch; the archive under
            // data gives its sensor 4 visits.
            Syrevex.SensWebImport(new FtpInfo { Type = AutoImportOptions.SensWeb, Host = http.Host, Directory = "data", Login = "shop", Password = "pw" });
        }
        Assert.Equal(4, TestUtil.Visits(3333333));
    }

    [Fact]
    public void WrongFtpPasswordFailsAndKeepsLocalData()
    {
        string share = TestUtil.NewDir();
        TestUtil.Archive(Path.Combine(share, "shop1.syrevex"), 1111111, new DateTime(2026, 12, 1), 5);
        // The first import stores 5 visits locally, and the server then offers the same serial
        // with 7 visits on another day.
        Syrevex.LocalResourceImport(share, null);
        string root = TestUtil.NewDir();
        TestUtil.Archive(Path.Combine(root, "shop1.syrevex"), 1111111, new DateTime(2026, 12, 2), 7);
        using (TestServer ftp = TestServer.Ftp(root, "user", "secret"))
        {
            // A wrong password throws a WebException, and the locally stored 5 visits must stay as
            // they were.
            Assert.ThrowsAny<System.Net.WebException>(() => Syrevex.FtpImport(ftp.Host, "user", "wrong", "", true));
        }
        Assert.Equal(5, TestUtil.Visits(1111111));
    }
}
