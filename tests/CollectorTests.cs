using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using Desktop.Classes;
using Xunit;

/// <summary>
/// The collector read through the HID stand-in, from the calls a desktop program makes. Each
/// reply file ends by unplugging the collector, so the next test finds a new one.
/// </summary>
public class CollectorTests
{
    /// <summary>
    /// The serial also names the sensor's data file, Serial + ".sdb".
    /// </summary>
    private const int Serial = 1234567;
    private readonly string work;
    private readonly List<string> log = new List<string>();
    private long[] serials;
    private string replyFile;

    public CollectorTests()
    {
        // xUnit makes a new instance for each test, so each test starts in its own working
        // directory.
        work = TestUtil.FreshWorkDir();
        Syrevex.Initialize(Syrevex.ApplicationType.EasyReport);
        // The log is locked because collector replies are handled away from the test thread, which
        // WaitForLog polls.
        Syrevex.Initialize(null, null, l => serials = l.ToArray(), null, null, line => { lock (log) log.Add(line); }, null);
        Syrevex.LoadSettings();
    }

    private static string Hex(params byte[] report)
    {
        return string.Join(" ", report.Select(b => b.ToString("X2")));
    }

    private static byte[] Reply(byte command, params byte[] payload)
    {
        // The leading 0 is the report byte, followed by the command byte.
        return new byte[] { 0, command }.Concat(payload).ToArray();
    }

    /// <summary>
    /// Plugs in a stand-in collector that gives these replies and is then unplugged.
    /// </summary>
    private void Plug(params byte[][] replies)
    {
        replyFile = Path.Combine(TestUtil.NewDir(), "collector.txt");
        // Replies are written as hex lines, and "REMOVED" ends the file as an unplugged collector.
        // What the program sends is read back from replyFile + ".sent".
        File.WriteAllLines(replyFile, replies.Select(r => Hex(r)).Concat(new[] { "REMOVED" }));
        Environment.SetEnvironmentVariable("HIDLIBRARY_REPLIES", replyFile);
        Assert.True(Syrevex.FindDevice());
    }

    private string[] Sent()
    {
        return File.ReadAllLines(replyFile + ".sent");
    }

    private void WaitForLog(string text)
    {
        // Waits up to 200 × 50 ms, that is 10 seconds.
        for (int i = 0; i < 200; i++)
        {
            lock (log) if (log.Any(l => l.Contains(text))) return;
            Thread.Sleep(50);
        }
        throw new TimeoutException("No log line " + text + " in: " + string.Join(" | ", log));
    }

    [Fact]
    public void CollectStoresRecordsExportsAndUploads()
    {
        string root = TestUtil.NewDir();
        Directory.CreateDirectory(Path.Combine(root, "in"));
        string share = TestUtil.NewDir();
        using (TestServer ftp = TestServer.Ftp(root, "user", "secret"))
        {
            // The upload works from the FTP fields as the settings file holds them.
            Syrevex.CurrentSettings.clientID = "shop1";
            Syrevex.CurrentSettings.ftpHost = ftp.Host;
            Syrevex.CurrentSettings.ftpDir = "in";
            Syrevex.CurrentSettings.ftpUser = "user";
            Syrevex.CurrentSettings.ftpPass = "secret";
            Syrevex.CurrentSettings.localNetworkResourcePath = share;
            Syrevex.CurrentSettings.Save();
            Syrevex.sensorsList.Clear();
            Syrevex.LoadSettings();

            // One stored note and one of today, then the two error reads, which hold nothing.
            Plug(Reply(4, 1, 1, 0),
                TestUtil.Packet(Serial, new DateTime(2026, 12, 1), TestUtil.Hours(10, 6), true, 6),
                TestUtil.Packet(Serial, DateTime.Today, TestUtil.Hours(9, 4), true, 7),
                Reply(8), Reply(9));
            Syrevex.Collect(AutoImportOptions.Ftp | AutoImportOptions.Local);
            WaitForLog("Collector removed.");
        }
        string[] sent = Sent();
        // Characters 3 to 4 are the command byte after the report byte, so "00 06 …" gives "06".
        Assert.Equal(new[] { "04", "06", "07", "08", "09" }, sent.Select(l => l.Substring(3, 2)));
        Assert.StartsWith("00 06 00 00 FF", sent[1]);

        Sensor s = new Sensor(Serial.ToString(), "", "", null);
        s.LoadAll();
        // The stored note and today's note both reach the sensor's file as separate records.
        Assert.Equal(new[] { 6, 4 }, s.m_RecList.Select(r => r.m_Total));
        Settings saved = new Settings(Path.Combine(work, "settings.xml"));
        // A newly collected sensor is added to the first group of the saved settings.
        Assert.Equal(Serial.ToString(), saved.m_Groups[0].m_Sensors.Single().m_Serial);

        // The same archive goes to the working directory, to the FTP folder and to the share, the
        // last two named after clientID.
        foreach (string archive in new[] { Path.Combine(work, "export.syrevex"), Path.Combine(root, "in", "shop1.syrevex"), Path.Combine(share, "shop1.syrevex") })
            using (ZipArchive zip = ZipFile.OpenRead(archive))
                Assert.Equal(new[] { Serial + ".sdb", "settings.xml" }, zip.Entries.Select(e => e.Name));
    }

    [Fact]
    public void AllowedSerialsAreReadFromShortAndPagedLists()
    {
        byte[] shortList = { 2, 0x87, 0xD6, 0x12, 0x00, 0x01, 0x00, 0x00, 0x00 };
        // Each page is one leading byte and fifteen 4-byte serials: page 1 holds 1 to 15, page 2
        // holds 16 to 20.
        byte[] page1 = new byte[1 + 15 * 4], page2 = new byte[1 + 15 * 4];
        for (int i = 0; i < 15; i++) page1[1 + 4 * i] = (byte)(i + 1);
        for (int i = 0; i < 5; i++) page2[1 + 4 * i] = (byte)(i + 16);
        Plug(Reply(10, shortList), Reply(10, 20), Reply(21, page1), Reply(21, page2));

        Syrevex.GetAllowedSerials();
        for (int i = 0; i < 100 && serials == null; i++) Thread.Sleep(50);
        Assert.Equal(new long[] { 1234567, 1 }, serials.Take(2));
        // Entries past the serials read hold 0.
        Assert.Equal(0, serials[2]);

        serials = null;
        Syrevex.GetAllowedSerials();
        WaitForLog("Collector removed.");
        Assert.Equal(Enumerable.Range(1, 20).Select(i => (long)i), serials.Take(20));
        Assert.Equal(0, serials[20]);
        string[] sent = Sent();
        // The pages are requested by number, 1 and then 2.
        Assert.StartsWith("00 15 01 FF", sent[sent.Length - 2]);
        Assert.StartsWith("00 15 02 FF", sent.Last());
    }

    [Fact]
    public void SerialListAndSettingsCommandsCarryTheirBytes()
    {
        Plug(Reply(13), Reply(11), Reply(5));
        Syrevex.AddNewSerialToList(1234567);
        Syrevex.DeleteAllowedSerials(new long[] { 1234567, 0, 1 });
        Syrevex.SetSettings(true, false, 300, 2, 1);
        WaitForLog("Collector removed.");
        string[] sent = Sent();
        Assert.StartsWith("00 0D 87 D6 12 00 FF", sent[0]);
        Assert.StartsWith("00 0B 02 87 D6 12 00 01 00 00 00 FF", sent[1]);
        Assert.StartsWith("00 05 00 00 00 01 00 2C 01 02 00 FF", sent[2]);
        // The beep mode is sent at its status offset.
        Assert.Equal("01", sent[2].Split(' ')[23]);
        // Unused bytes at the end of the report are sent as FF.
        Assert.EndsWith("FF FF FF FF FF FF", sent[2]);
        Assert.Contains(log, l => l.Contains("New serial number added to list."));
        Assert.Contains(log, l => l.Contains("Serial number(s) removed from list."));
    }

    [Fact]
    public void TcpIpCollectorSettingsFollowTheDeviceType()
    {
        byte[] tcp = new byte[63];
        // Remote server 127.0.0.9:8080 and upload interval 15, as the collector sends them.
        tcp[0] = 1;
        tcp[1] = 9; tcp[2] = 0; tcp[3] = 0; tcp[4] = 127;
        tcp[5] = 0x90; tcp[6] = 0x1F;
        tcp[23] = 15;
        Plug(Reply(14, 0xAA), Reply(15, tcp));
        Syrevex.GetDevType();
        WaitForLog("Collector removed.");
        Assert.Equal(Syrevex.DevType.TCPIP, Syrevex.GetDeviceType());
        // After the device type, the program asks for the TCP/IP settings with command 0F.
        Assert.StartsWith("00 0F FF", Sent()[1]);
        Assert.Equal("127.0.0.9", Syrevex._TCPIPRemoteServerIP.ToString());
        Assert.Equal(8080u, Syrevex._TCPIPRemoteServerPort);
        Assert.Equal(15u, Syrevex._TCPIPUploadInterval);
        Assert.True(Syrevex._TCPIPAutoGetSettings);
    }

    [Fact]
    public void NetworkSettingsAreWrittenWhereTheRepliesReadThem()
    {
        Syrevex._TCPIPRemoteServerIP = IPAddress.Parse("127.0.0.9");
        Syrevex._TCPIPRemoteServerPort = 8080;
        // IPAddress.Any is 0.0.0.0.
        Syrevex._TCPIPLocalIP = Syrevex._TCPIPLocalMask = Syrevex._TCPIPLocalGateway = IPAddress.Any;
        Syrevex.RelayIncomingPreset = 42;
        Syrevex._GPRSAccessPointName = "apn";
        Syrevex._GPRSUsername = "user";
        Syrevex._GPRSPassword = "pw";
        Plug(Reply(18), Reply(19), Reply(20));
        Syrevex.SetTCPIPsettings();
        Syrevex.SetGPRSsettings();
        WaitForLog("Collector removed.");
        string[] sent = Sent();
        // The incoming preset at TCPIPsettings.IncomingPresetLow, the server address in reverse,
        // and the APN ending at its first 0x00.
        Assert.Equal("2A", sent[0].Split(' ')[33]);
        Assert.StartsWith("00 13 FF 09 00 00 7F 90 1F", sent[1]);
        Assert.StartsWith("00 14 61 70 6E 00", sent[2]);
    }

    [Fact]
    public void CollectorIsNotErasedWhenTheDataIsNotSaved()
    {
        Syrevex.CurrentSettings.eraseCollectorAfterReading = true;
        // The folder stands where the sensor's data file would be written.
        Directory.CreateDirectory(Path.Combine(work, Serial + ".sdb"));
        // The counter's file cannot be written where a folder of its name stands.
        Plug(Reply(4, 1, 0, 0), TestUtil.Packet(Serial, DateTime.Today, TestUtil.Hours(9, 4), true, 7), Reply(9));
        Syrevex.Collect(AutoImportOptions.Disabled);
        WaitForLog("Collector removed.");
        Assert.Contains(log, l => l.Contains("Saving sensor " + Serial + " data failed"));
        // Once saving fails, no erase command is sent before the collector is unplugged.
        Assert.Equal(new[] { "04", "07", "09" }, Sent().Select(l => l.Substring(3, 2)));
    }

    [Fact]
    public void RemovedCollectorDropsQueuedCommands()
    {
        Plug(Reply(4, 0, 0, 0));
        Syrevex.GetStatus();
        Syrevex.GetDevType();
        Syrevex.GetAllowedSerials();
        WaitForLog("Collector removed.");
        Assert.False(Syrevex.isReady());
        // Status and device type go out; the serial list request still queued when the collector
        // is removed is dropped.
        Assert.Equal(new[] { "00 04", "00 0E" }, Sent().Select(l => l.Substring(0, 5)));

        // A collector plugged in afterwards takes commands again.
        Plug(Reply(5));
        Syrevex.SetSettings(false, false, 0, 0, 0);
        WaitForLog("Settings saved to collector.");
        Assert.Equal(new[] { "00 05" }, Sent().Select(l => l.Substring(0, 5)));
    }
}
