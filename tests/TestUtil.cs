using System;
using System.IO;
using System.Linq;
using Desktop.Classes;
using Xunit;
using Record = Desktop.Classes.Record;

// The code under test keeps its state in static fields (working directory, collector, settings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestUtil
{
    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "er-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Empties the working directory that the test config file gives Syrevex, with no devices
    /// known and the settings writable as in the desktop program.
    /// </summary>
    public static string FreshWorkDir()
    {
        Settings.fromService = false;
        Sensor.StartOfDay = 0;
        string work = Syrevex.GetWorkingDirectoryForService();
        Directory.Delete(work, true);
        Directory.CreateDirectory(work);
        Syrevex.sensorsList.Clear();
        Syrevex.cashRegistersList.Clear();
        return work;
    }

    /// <summary>
    /// A collector archive (as ExportSettings writes it) with one counter file holding one day.
    /// </summary>
    public static void Archive(string path, int serial, DateTime day, int visits)
    {
        string dir = NewDir();
        string keep = Sensor.workingDir;
        Sensor.workingDir = dir;
        Sensor s = new Sensor(serial.ToString(), "", "", null);
        s.AddRec(new Record(Packet(serial, day, Hours(10, visits)), 24));
        s.Save();
        Sensor.workingDir = keep;
        FileArchive a = new FileArchive(path);
        a.Files.Add(new FileObject(Path.Combine(dir, serial + ".sdb")));
        a.Save(true);
    }

    /// <summary>
    /// All visits stored in the working directory's file of that counter.
    /// </summary>
    public static int Visits(int serial)
    {
        Sensor s = new Sensor(serial.ToString(), "", "", null);
        s.LoadAll();
        return s.m_RecList.Sum(r => r.m_Total);
    }

    /// <summary>
    /// A counter's day note as the collector sends it (see Record(byte[], ...)).
    /// </summary>
    public static byte[] Packet(int serial, DateTime day, int[] hours, bool battery = true, byte command = 0)
    {
        byte[] b = new byte[65];
        b[1] = command;
        b[2] = (byte)serial; b[3] = (byte)(serial >> 8); b[4] = (byte)(serial >> 16); b[5] = (byte)(serial >> 24);
        b[6] = (byte)day.Day; b[7] = (byte)day.Month; b[8] = (byte)(day.Year - 2000);
        for (int i = 0; i < hours.Length; i++) { b[9 + 2 * i] = (byte)hours[i]; b[10 + 2 * i] = (byte)(hours[i] >> 8); }
        b[57] = 9; b[58] = 15; b[59] = 0; b[60] = 18; b[61] = 45; b[62] = 30;
        b[63] = (byte)(battery ? 1 : 0);
        return b;
    }

    public static int[] Hours(int hour, int visits)
    {
        int[] h = new int[24];
        h[hour] = visits;
        return h;
    }
}
