/*
 * Synchronises a frame spacing value between a simulator settings INI file and YAML files chosen
 * by tracking size. Main reads the tracking size and frame spacing from the INI and maps the size
 * to a folder and file name. It then takes the spacing from the INI if set, otherwise from the
 * CustomTemp YAML, otherwise from the Custom YAML, otherwise 48.0. The chosen value is written
 * back to the INI and, when the Custom YAML exists, into its frame_spacing lines.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace CollectFrameSpacing
{
    class Program
    {
        static void Main(string[] args)
        {
            IniFile IniFile = new IniFile();
            // Under Mono on Linux the system directory is empty; the current folder then stands for
            // the system drive.
            var SystemDrive = Environment.SystemDirectory == "" ? Environment.CurrentDirectory : Path.GetPathRoot(Environment.SystemDirectory);
            var SettingsPath = Path.GetFullPath(Path.Combine(SystemDrive, @"ProgramData\Full Swing Golf\Sim Settings\fsg_sim_settings.ini"));
            IniFile.Path = SettingsPath;
            var FrameSpacing = "";
            var CustomSerial = "";
            var TrackingSizeText = IniFile.Read("Tracking Size", "FSG Sim Settings");
            var FrameSpacingText = IniFile.Read("Frame Spacing", "FSG Sim Settings");
            if (TrackingSizeText.IndexOf("Size") > -1)
            {
                // The cut starts after "Size" and the character that follows it.
                var size = TrackingSizeText.IndexOf("Size");
                TrackingSizeText = TrackingSizeText.Substring(size + 5);
            }
            // Each known size maps to a name used as both folder and file name below, e.g. "S4-A"
            // gives "S4_A120950"; matching is exact and case-sensitive, and any other value leaves
            // CustomSerial empty, so both YAML paths get an empty folder and file name.
            switch (TrackingSizeText)
            {
                case "S2-A":
                    CustomSerial = "S2_A";
                    break;
                case "S4-A":
                    CustomSerial = "S4_A120950";
                    break;
                case "S4-B":
                    CustomSerial = "S4_B120900";
                    break;
                case "S4-E":
                    CustomSerial = "S4_E115950";
                    break;
                case "S4-F":
                    CustomSerial = "S4_F115900";
                    break;
                case "S4-H":
                    CustomSerial = "S4_H110900";
                    break;
                case "S4-I":
                    CustomSerial = "S4_I110850";
                    break;
                case "S4-J":
                    CustomSerial = "S4_J110800";
                    break;
                case "S4-WA":
                    CustomSerial = "S4_WA160950";
                    break;
                case "S4-WB":
                    CustomSerial = "S4_WB150900";
                    break;
                case "S4-WC":
                    CustomSerial = "S4_WC145850";
                    break;
                case "S8-A":
                    CustomSerial = "S8_A120950";
                    break;
                case "S8-B":
                    CustomSerial = "S8_B120900";
                    break;
                case "S8-E":
                    CustomSerial = "S8_E115950";
                    break;
                case "S8-F":
                    CustomSerial = "S8_F115900";
                    break;
                case "S8-H":
                    CustomSerial = "S8_H110900";
                    break;
                case "S8-I":
                    CustomSerial = "S8_I110850";
                    break;
                case "S8-J":
                    CustomSerial = "S8_J110800";
                    break;
                case "S8-WA":
                    CustomSerial = "S8_WA160950";
                    break;
                case "S8-WB":
                    CustomSerial = "S8_WB150900";
                    break;
            }
            // With SystemDrive C:\ and size S2-A this yields
            // C:\FSG\Tools\CustomTemp\S2_A\S2_A.yaml; CustomYAML differs only in the Custom
            // folder.
            string CustomTempYAML = Path.GetFullPath(Path.Combine(SystemDrive, @"FSG\Tools\CustomTemp\")) + CustomSerial + @"\" + CustomSerial + @".yaml";
            string CustomYAML = Path.GetFullPath(Path.Combine(SystemDrive, @"FSG\Tools\Custom\")) + CustomSerial + @"\" + CustomSerial + @".yaml";
            // Both search branches share lineNumber, but only one of them runs, so it starts from
            // 0; the stored line numbers are 1-based, hence the -1 when indexing lines.
            var lineNumber = 0;
            var customTempSpacingLine = 0;
            var customSpacingLine = 0;
            // A non-empty INI value is taken as is, and the YAML files are not read; otherwise the
            // CustomTemp file is checked before the Custom one.
            if (FrameSpacingText != "")
            {
                FrameSpacing = FrameSpacingText;
            }
            else if (!File.Exists(CustomTempYAML))
            {
                if (File.Exists(CustomYAML))
                {
                    string[] lines = File.ReadAllLines(CustomYAML);
                    foreach (var line in lines)
                    {
                        lineNumber++;
                        // Only the first line containing the text is used, found by a plain
                        // substring search, so any line mentioning frame_spacing counts.
                        if (line.IndexOf("frame_spacing") > -1)
                        {
                            customSpacingLine = lineNumber;
                            break;
                        }
                    }
                    // If no line contains "frame_spacing", customSpacingLine stays 0 and 48.0 is
                    // taken.
                    // Stripping everything but digits and dots turns "frame_spacing: 48.0"
                    // into "48.0", because the key itself holds no digits.
                    FrameSpacing = customSpacingLine > 0 ? Regex.Replace(lines[customSpacingLine - 1], "[^0-9.]", "") : "48.0";
                }
                else
                {
                    FrameSpacing = "48.0";
                }
            }
            else
            {
                string[] lines = File.ReadAllLines(CustomTempYAML);
                foreach (var line in lines)
                {
                    lineNumber++;
                    if (line.IndexOf("frame_spacing") > -1)
                    {
                        customTempSpacingLine = lineNumber;
                        break;
                    }
                }
                // Same rule as the Custom branch: with no matching line, customTempSpacingLine
                // stays 0 and 48.0 is taken.
                FrameSpacing = customTempSpacingLine > 0 ? Regex.Replace(lines[customTempSpacingLine - 1], "[^0-9.]", "") : "48.0";
            }
            // The INI is written even when the value came from it unchanged, and this happens
            // before the YAML step, so it happens even when no Custom YAML exists.
            IniFile.Write("Frame Spacing", FrameSpacing, "FSG Sim Settings");
            FrameSpacing = "frame_spacing: " + FrameSpacing;
            // Only the Custom YAML is rewritten; the CustomTemp file is only ever read.
            if (!File.Exists(CustomYAML))
            {
                return;
            }
            // All lines are read before the writer opens, because a StreamWriter on an existing
            // path truncates the file; reversing these steps would lose its contents.
            string[] customLines = File.ReadAllLines(CustomYAML);
            using (StreamWriter writer = new StreamWriter(CustomYAML))
            {
                foreach (var line in customLines)
                {
                    // Every line containing frame_spacing, not only the first, becomes the same
                    // unindented line, e.g. "frame_spacing: 48.0"; other lines are copied
                    // unchanged.
                    if (line.IndexOf("frame_spacing") > -1)
                    {
                        writer.WriteLine(FrameSpacing);
                    }
                    else
                    {
                        writer.WriteLine(line);
                    }
                }
            }
        }
    }
}
