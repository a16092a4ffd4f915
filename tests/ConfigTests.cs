/*
 * Round-trips a configuration through Save and Load, and checks that Load clamps out-of-range
 * values read from a hand-written JSON file. Both tests write under ProductInfo.AppDir. The
 * assembly-wide attribute below turns off parallel runs, so test classes that reset the shared
 * registry values, Security log and state files do not interleave.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnoza.Warden.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SavedConfigLoadsBackWithItsSettings()
        {
            string path = Path.Combine(ProductInfo.AppDir, "test-config", "config.json");
            GuardConfig c = GuardConfig.CreateDefault();
            c.Monitor.Threshold = 7;
            c.Monitor.WindowSeconds = 120;
            c.Email.Enabled = true;
            // ToText is one semicolon-separated string; after the load it comes back split and
            // trimmed into the To list, as asserted below.
            c.Email.ToText = "a@example.com; b@example.com";
            c.TimeWindows[0].Enabled = true;
            c.TimeWindows[0].Start = "21:30";
            c.TimeWindows[0].Threshold = 2;
            Assert.True(c.Save(path));

            GuardConfig loaded = GuardConfig.Load(path);
            Assert.Equal(7, loaded.Monitor.Threshold);
            Assert.Equal(120, loaded.Monitor.WindowSeconds);
            Assert.True(loaded.Email.Enabled);
            Assert.Equal(new List<string> { "a@example.com", "b@example.com" }, loaded.Email.To);
            Assert.Equal(2, loaded.TimeWindows.Count);
            Assert.True(loaded.TimeWindows[0].Enabled);
            Assert.Equal("21:30", loaded.TimeWindows[0].Start);
            Assert.Equal(2, loaded.TimeWindows[0].Threshold);
            // Revision reads 1 after a single save of a fresh default config.
            Assert.Equal(1, loaded.Revision);
            Assert.True(loaded.IsEquivalentTo(c));
        }

        [Fact]
        public void LoadClampsValuesOutOfRange()
        {
            string path = Path.Combine(ProductInfo.AppDir, "test-config", "clamped.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Every value is out of range: poll 0, threshold -4, window 999999 seconds, port
            // 70000, mail failures 0. The window list holds one entry with an impossible start, an
            // unpadded end and zero disable minutes, followed by a bare number that is not an
            // object.
            File.WriteAllText(path, "{\"monitor\":{\"pollSeconds\":0,\"threshold\":-4,\"windowSeconds\":999999},"
                + "\"email\":{\"smtpPort\":70000,\"maxFailuresInMail\":0},"
                + "\"timeWindows\":[{\"enabled\":true,\"start\":\"25:00\",\"end\":\"7:5\",\"disableMinutes\":0}, 5]}");

            GuardConfig c = GuardConfig.Load(path);
            // The clamps traced: poll 0 comes back as 3, threshold -4 as 1, window 999999 as 86400
            // (one day), port 70000 as 65535, and mail failures 0 as 1.
            Assert.Equal(3, c.Monitor.PollSeconds);
            Assert.Equal(1, c.Monitor.Threshold);
            Assert.Equal(86400, c.Monitor.WindowSeconds);
            Assert.Equal(65535, c.Email.SmtpPort);
            Assert.Equal(1, c.Email.MaxFailuresInMail);
            // The bare number 5 is dropped, so only one window is left.
            TimeWindowConfig tw = Assert.Single(c.TimeWindows);
            // The unparsable start "25:00" comes back as "20:00", and "7:5" is normalised to the
            // two-digit "07:05".
            Assert.Equal("20:00", tw.Start);
            Assert.Equal("07:05", tw.End);
            Assert.Equal(1, tw.DisableMinutes);
        }
    }
}
