/*
 * Logs messages across level changes and checks the text kept in LogText and how often LogText is
 * announced.
 */
using System.Collections.Generic;
using mibelia.LogBase;
using Xunit;

namespace mibelia.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void MessagesAtOrBelowTheLogLevelAreAppendedAndAnnounced()
        {
            Logger logger = new Logger();
            int changes = 0;
            logger.PropertyChanged += (sender, e) => { if (e.PropertyName == "LogText") changes++; };

            logger.Info("Ports: ", new List<string> { "COM1", "COM2" });
            logger.Error("FAILED with COM1: ", "timeout");
            logger.LogLevel = TLogLevel.Warning;
            logger.Warning("shown ");
            // At Warning level this Error message is dropped, as the expected text shows.
            logger.Error("hidden");
            logger.LogLevel = TLogLevel.None;
            logger.Info("hidden");

            // Kept messages are joined by newlines with none at the end, and the list argument
            // prints as COM1, COM2.
            Assert.Equal("Ports: COM1, COM2\nFAILED with COM1: timeout\nshown ", logger.LogText);
            Assert.Equal(3, changes);
        }
    }
}
