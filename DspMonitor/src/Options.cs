/*
 * Defines the -r/--reboot switch, which Main checks when another instance already runs.
 */
using CommandLine;
using CommandLine.Text;

namespace DspMonitor
{
    class Options
    {
        [Option('r', "reboot",
          Default = false,
          HelpText = "Reboot the DSP right now.")]
        public bool Reboot { get; set; }
    }
}
