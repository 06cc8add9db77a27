/*
 * Reads MIBELIAConfiguration from temporary files and checks how keywords set their properties,
 * that a missing file leaves the defaults in place, and that a number which does not parse stops
 * the reading.
 */
using System.IO;
using mibelia.LogBase;
using System.IO.Ports;
using Xunit;

namespace mibelia.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// The configuration is read in full inside the constructor, so the file can be deleted
        /// before the result is used; finally removes it even when reading throws.
        /// </summary>
        private static MIBELIAConfiguration read(params string[] lines)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            try
            {
                return new MIBELIAConfiguration(file, new Logger());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void KeywordsSetTheirPropertiesAndUnderscoresStandForSpaces()
        {
            // Spaces and commas both act as separators, and repeated ones are skipped. In the
            // CMDsMonoReal value, "appmod_=_user1" becomes "appmod = user1". SerialStopBits
            // accepts the lower-case "two".
            MIBELIAConfiguration config = read(
                "# a comment",
                // A keyword without a value keeps its default; repeated separators are skipped.
                "NetworkPIN",
                "CommandDelay ",
                "LocalPort  31000",
                "CommunicationMethod 4",
                "LocalAVRPort 30001",
                "LocalSnakePort 30003",
                "SerialParity,,Even",
                "SerialStopBits two",
                "CMDsMonoReal blank=on, appmod_=_user1",
                "AVRCommunicationMethod 2",
                "AVRPorts COM3,COM4");

            // CommandDelay was given no value, so it keeps its default of 3000.
            Assert.Equal(3000, config.CommandDelay);
            Assert.Equal(31000, config.LocalPort);
            Assert.Equal(4, config.CommunicationMethod);
            Assert.Equal(30001, config.LocalArduinoPort);
            // The file keywords LocalAVRPort and LocalSnakePort set LocalArduinoPort and
            // SnakeServerPort.
            Assert.Equal(30003, config.SnakeServerPort);
            Assert.Equal(Parity.Even, config.SerialParity);
            Assert.Equal(StopBits.Two, config.SerialStopBits);
            Assert.Equal(new[] { "blank=on", "appmod = user1" }, config.CmdsMONOREAL);
            // With AVRCommunicationMethod 2, the AVRPorts list lands in DynamicAVRPorts.
            Assert.Equal(new[] { "COM3", "COM4" }, config.DynamicAVRPorts);
        }

        [Fact]
        public void AMissingFileKeepsTheDefaults()
        {
            MIBELIAConfiguration config = new MIBELIAConfiguration("no such file.cfg", new Logger());

            Assert.Equal(30000, config.LocalPort);
            Assert.Equal(1, config.AVRCommunicationMethod);
            Assert.Equal(new[] { "pow=on" }, config.CmdsPOWERON);
        }

        [Fact]
        public void ANumberThatDoesNotParseEndsTheReadKeepingTheValuesBeforeIt()
        {
            MIBELIAConfiguration config = read("LocalPort 31000", "CommandDelay soon", "LocalIP 127.0.0.1");

            Assert.Equal(31000, config.LocalPort);
            Assert.Equal(3000, config.CommandDelay);
            Assert.Equal("0.0.0.0", config.LocalIP);
        }
    }
}
