/*
 * Checks the extension held by the shared Drivers6000 fixture. What it commits to its screen lands
 * in the fixture's Screen dictionary, and its preset buttons and actions become preset load lines
 * at the box.
 */
using System;
using System.IO;
using Crestron.RAD.Common.Enums;
using Xunit;

namespace Tests
{
    [Collection("Drivers6000")]
    public class ExtensionTests
    {
        readonly Drivers6000 _drivers;

        public ExtensionTests(Drivers6000 drivers)
        {
            _drivers = drivers;
        }

        /// <summary>
        /// Locks Screen because Committed writes it from the extension's side; a key that was never
        /// committed reads as "none".
        /// </summary>
        object Shown(string key)
        {
            lock (_drivers.Screen)
                return _drivers.Screen.ContainsKey(key) ? _drivers.Screen[key] : "none";
        }

        [Fact]
        public void Start_binds_the_screen_and_the_connection_follows_the_link()
        {
            Assert.Equal("icGrid", Shown("TileIcon"));
            Assert.Equal("Select video wall preset to recall", Shown("HeaderText"));
            Assert.Equal(false, Shown("PresetButton6Visible"));
            Assert.True(_drivers.Seen.Has("extension started, connected False"));
            Assert.True(_drivers.Seen.Has("extension connected True"));

            // Stopping and restarting the box on the same port shows the link dropping and coming
            // back. Waiting again for the last device query leaves the devices known for later
            // tests.
            _drivers.Box.Stop();
            Assert.True(_drivers.Seen.WaitFor("extension connected False"));
            _drivers.Box.Start(_drivers.BoxPort);
            Assert.True(Support.WaitFor(() => _drivers.Extension.Connected, 12000));
            _drivers.Box.Got("get display_status RX4_Office");
        }

        [Fact]
        public void User_attributes_name_the_buttons_and_set_what_they_recall()
        {
            _drivers.Extension.SetUserAttribute("PresetFriendyName3", "Wall C");
            _drivers.Extension.SetUserAttribute("PresetCmd3", "wallc");
            // Empty and null values are ignored, so button 3 keeps the name Wall C and the command
            // wallc, while button 2, never named, stays hidden.
            _drivers.Extension.SetUserAttribute("PresetFriendyName3", "");
            _drivers.Extension.SetUserAttribute("PresetCmd3", null);
            Assert.Equal(true, Shown("PresetButton3Visible"));
            Assert.Equal("Wall C", Shown("PresetButton3Label"));
            Assert.Equal(false, Shown("PresetButton2Visible"));
            _drivers.Extension.DoCommand("PresetButton3Press");
            Assert.True(_drivers.Box.Got("preset load wallc"));

            string output = Support.Console(() =>
            {
            _drivers.Extension.SetUserAttribute("Support", "debug e");
            });
            Assert.Contains("debug level: e", output);
        }

        [Fact]
        public void The_programmable_operation_recalls_a_named_preset_and_unknown_commands_fail()
        {
            _drivers.Extension.ActionRecallPreset("walld");
            Assert.True(_drivers.Box.Got("preset load walld"));
            // An empty preset name sends nothing and an unknown button returns Error; the 300 ms
            // check finds no bare preset load line.
            _drivers.Extension.ActionRecallPreset("");
            Assert.Equal(OperationResultCode.Error, _drivers.Extension.DoCommand("PresetButton9Press").Code);
            Assert.False(_drivers.Box.Got("preset load ", 300));
        }
    }
}
