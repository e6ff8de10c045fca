/*
 * Runs the rebootdsp program's entry point in this process with the console output captured. It
 * checks against the Dsp helper that the reboot call arrives, or that the output reports the
 * failed call when nothing listens.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class RebootDspTests
    {
        static string Run()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The entry point is called with an empty argument array, the same as a start
                // without options.
                Assembly.Load("rebootdsp").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Console output is restored in finally, so a throwing run does not leave later
                // tests writing into this StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void AsksTheDspToReboot()
        {
            using (var dsp = new Dsp())
            {
                Dsp.PointAt(dsp.Port);
                Run();
                Assert.True(dsp.Got("startExecutable /sbin/reboot 0"));
            }
        }

        [Fact]
        public void ReportsThatTheDspIsDown()
        {
            Dsp.PointAt(Dsp.FreePort());
            // A free port with nothing listening makes the call fail, and the output must begin
            // with the error line naming startExecutable.
            Assert.StartsWith("Error: startExecutable", Run());
        }
    }
}
