using System;
using System.IO;
using System.Reflection;
using Xunit;

// The programs share the current folder, the registry and the display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CollectFrameSpacingTests
    {
        // Stands for the system drive: Main takes the current folder for it under Mono.
        readonly string drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        string Ini => Path.Combine(drive, "ProgramData/Full Swing Golf/Sim Settings/fsg_sim_settings.ini");

        string Yaml(string folder) => Path.Combine(drive, "FSG/Tools", folder, "S4_A120950/S4_A120950.yaml");

        static void Write(string path, string text)
        {
            if (text == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static string Read(string path) => File.ReadAllText(path).Replace("\r", "");

        string Run(string ini)
        {
            Write(Ini, ini);
            var folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = drive;
            try
            {
                Assembly.Load("CollectFrameSpacing").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
            return Read(Ini);
        }

        [Fact]
        public void CollectsTheSpacingOfTheCustomCalibration()
        {
            Write(Yaml("Custom"), "a: 1\n  frame_spacing: 50.5\nb: 2\n");

            Assert.Equal("[FSG Sim Settings]\nTracking Size=Sensor Size S4-A\nFrame Spacing=50.5\n", Run("[FSG Sim Settings]\nTracking Size=Sensor Size S4-A\n"));
            Assert.Equal("a: 1\nframe_spacing: 50.5\nb: 2\n", Read(Yaml("Custom")));
        }

        [Theory]
        // A spacing in the INI wins and is written back in place; other sections and lines stay.
        [InlineData("[A]\nx=1\n[FSG Sim Settings]\nTracking Size=Size S4-A\nframe spacing = 47.0\n\n[B]\ny=2\n", "frame_spacing: 44.0", "frame_spacing: 50.5",
            "[A]\nx=1\n[FSG Sim Settings]\nTracking Size=Size S4-A\nFrame Spacing=47.0\n\n[B]\ny=2\n")]
        // CustomTemp wins over Custom.
        [InlineData("[FSG Sim Settings]\nTracking Size=Size S4-A\n", "frame_spacing: 44.0", "frame_spacing: 50.5",
            "[FSG Sim Settings]\nTracking Size=Size S4-A\nFrame Spacing=44.0\n")]
        // No calibration file.
        [InlineData("[FSG Sim Settings]\nTracking Size=Size S4-A\n", null, null,
            "[FSG Sim Settings]\nTracking Size=Size S4-A\nFrame Spacing=48.0\n")]
        // An unlisted size finds no calibration file.
        [InlineData("[FSG Sim Settings]\nTracking Size=Size S9-Z\n", null, "frame_spacing: 50.5",
            "[FSG Sim Settings]\nTracking Size=Size S9-Z\nFrame Spacing=48.0\n")]
        // A missing section is added at the end.
        [InlineData("[A]\nx=1\n", null, null, "[A]\nx=1\n[FSG Sim Settings]\nFrame Spacing=48.0\n")]
        public void TakesTheSpacingByItsRules(string ini, string customTemp, string custom, string expected)
        {
            Write(Yaml("CustomTemp"), customTemp);
            Write(Yaml("Custom"), custom);

            Assert.Equal(expected, Run(ini));
        }
    }
}
