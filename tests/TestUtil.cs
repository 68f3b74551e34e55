using System;
using System.IO;
using Xunit;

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
