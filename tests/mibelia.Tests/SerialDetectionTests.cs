/*
 * Checks serial device discovery and the device watcher that reruns discovery when ports
 * disappear. Discovery sorts ports into Seemile, Sanyo, Vivitek and AVR lists, raising one change
 * event per list. A second test checks that updating the bridges' port lists closes the
 * connections of dropped ports and opens the new ones. The private serial port manager is reached
 * by reflection, both to listen to its notifications and to dispose it, which stops the watcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using mibelia.LogBase;
using Xunit;

namespace mibelia.Tests
{
    public class SerialDetectionTests
    {
        [Fact]
        public void EachDeviceLandsInItsOwnListAndALostPortIsDropped()
        {
            // A board that is still booting lets its first ID request go unanswered.
            Func<string, string> board = Device.AVR(7);
            // Holds whether the board still ignores ID requests; it flips after the first get ID,
            // so discovery must ask again before COM44 can land in the AVR list.
            bool booting = true;
            Func<string, string> bootingBoard = command =>
            {
                if (!booting || !command.EndsWith("get ID"))
                    return board(command);
                booting = false;
                return null;
            };
            using (SerialLink seemile = new SerialLink("COM41", "!#", Device.Seemile()))
            using (SerialLink sanyo = new SerialLink("COM42", "\r\n", Device.Sanyo))
            using (SerialLink vivitek = new SerialLink("COM43", "\r\n", Device.Vivitek))
            using (SerialLink avr = new SerialLink("COM44", "\r\n", bootingBoard))
            {
                // The AVR timeout is set for the ID request that the booting board leaves
                // unanswered.
                MIBELIASerialPortManager manager = new MIBELIASerialPortManager(new MIBELIAConfiguration(new Logger()) { AVRTimeOut = 1000 }, new Logger());
                // serManager is private, so reflection fetches it in order to subscribe to its
                // PropertyChanged and to dispose it in finally.
                SerialPortManager ports = (SerialPortManager)typeof(MIBELIASerialPortManager).GetField("serManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
                List<string> announced = new List<string>();
                ports.PropertyChanged += (sender, e) => announced.Add(e.PropertyName);
                List<string> raised = new List<string>();
                // The watcher reruns discovery asynchronously, so the test waits for SanyoChanged
                // on this event instead of checking right away.
                ManualResetEvent sanyoChanged = new ManualResetEvent(false);
                manager.SeemileChanged += (sender, e) => raised.Add("Seemile");
                manager.SanyoChanged += (sender, e) => { raised.Add("Sanyo"); sanyoChanged.Set(); };
                manager.VivitekChanged += (sender, e) => raised.Add("Vivitek");
                manager.AVRChanged += (sender, e) => raised.Add("AVR");
                try
                {
                    // Discovery is complete when this call returns, since the lists and events are
                    // asserted straight after it.
                    manager.DiscoverSerialDevices();

                    Assert.Equal(new[] { "COM41" }, manager.activeSeemilePorts);
                    Assert.Equal(new[] { "COM42" }, manager.activeSanyoPorts);
                    Assert.Equal(new[] { "COM43" }, manager.activeVivitekPorts);
                    Assert.Equal(new[] { "COM44" }, manager.activeAVRPorts);
                    // Events come in list order, one for each list that changed.
                    Assert.Equal(new[] { "Seemile", "Sanyo", "Vivitek", "AVR" }, raised);
                    Assert.Contains("SerialPorts", announced);

                    // The device watcher sees the port go and has the ports discovered again.
                    sanyoChanged.Reset();
                    sanyo.Dispose();
                    Assert.True(sanyoChanged.WaitOne(10000));
                    Assert.Empty(manager.activeSanyoPorts);
                    Assert.Equal(new[] { "COM41" }, manager.activeSeemilePorts);
                    // Only the Sanyo list changed, so only SanyoChanged is raised again.
                    Assert.Equal(new[] { "Seemile", "Sanyo", "Vivitek", "AVR", "Sanyo" }, raised);

                    // With no port left at all, the lists are emptied too.
                    seemile.Dispose();
                    vivitek.Dispose();
                    avr.Dispose();
                    // Polls up to 100 times at 100 ms, about ten seconds, until all three lists
                    // are empty.
                    for (int i = 0; i < 100 && manager.activeSeemilePorts.Count + manager.activeVivitekPorts.Count + manager.activeAVRPorts.Count > 0; i++)
                        Thread.Sleep(100);
                    Assert.Empty(manager.activeSeemilePorts);
                    Assert.Empty(manager.activeVivitekPorts);
                    Assert.Empty(manager.activeAVRPorts);
                }
                finally
                {
                    // Stops the device watcher, which would go on probing the ports of later tests.
                    ports.Dispose();
                }
            }
        }

        [Fact]
        public void UpdatedPortListsDropTheConnectionsOfLostPortsAndOpenNewOnes()
        {
            using (SerialLink kept = new SerialLink("COM45", "!#", Device.Seemile()))
            using (SerialLink lost = new SerialLink("COM46", "!#", Device.Seemile()))
            using (SerialLink added = new SerialLink("COM47", "!#", Device.Seemile()))
            using (SerialLink lostAVR = new SerialLink("COM48", "\r\n", Device.AVR(1)))
            using (SerialLink addedAVR = new SerialLink("COM49", "\r\n", Device.AVR(2)))
            {
                // The bridges start on COM45, COM46 and COM48 from the dynamic lists; the updates
                // below swap COM46 and COM48 for COM47 and COM49.
                MIBELIAConfiguration mibeliaConfig = new MIBELIAConfiguration(new Logger())
                {
                    CommunicationMethod = 5,
                    DynamicBeamerSerialPorts = new List<string> { "COM45", "COM46" },
                    AVRCommunicationMethod = 2,
                    DynamicAVRPorts = new List<string> { "COM48" },
                    LocalIP = "127.0.0.1",
                    LocalPort = ShowController.FreePort(),
                    LocalArduinoPort = ShowController.FreePort(),
                    CommandDelay = 300
                };
                MIBELIAToSeemile seemile = new MIBELIAToSeemile(mibeliaConfig, new Logger());
                seemile.Connect();
                MIBELIAToAVR avr = new MIBELIAToAVR(mibeliaConfig, new Logger());
                avr.Connect();
                try
                {
                    seemile.UpdateSeemilePortList(new List<string> { "COM45", "COM47" });
                    avr.UpdateAVRPortList(new List<string> { "COM49" });

                    seemile.processCommand("pow=?");
                    // Answers arrive in no fixed order, so the ports are sorted before comparing;
                    // the dropped COM46 is absent and receives nothing.
                    Assert.Equal(new[] { "COM45", "COM47" }, seemile.getAnswers().Select(answer => answer.Item1).OrderBy(port => port));
                    Assert.Equal(string.Empty, lost.Device.Received);
                    avr.processCommand("get ID");
                    // The fake board on COM49 was built with ID 2, so its get ID answer is 2, not
                    // the 1 of the dropped COM48.
                    Assert.Equal(new[] { Tuple.Create("COM49", "2") }, avr.getAnswers());
                }
                finally
                {
                    seemile.Stop();
                    avr.Stop();
                }
            }
        }
    }
}
