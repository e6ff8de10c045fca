/*
 * Loads icons from the assembly's manifest resources by their resource name. Each property read
 * builds a new Icon, so every caller holds its own instance.
 */
using System.Drawing;

namespace DspMonitor.Properties
{
    /// <summary>
    /// The icons embedded in the program (src/Resources).
    /// </summary>
    class Resources
    {
        internal static Icon nomask_green
        {
            get { return Load("nomask_green.ico"); }
        }

        internal static Icon nomask_red
        {
            get { return Load("nomask_red.ico"); }
        }

        private static Icon Load(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            {
                return new Icon(stream);
            }
        }
    }
}
