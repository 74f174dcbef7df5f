using System;
using System.Collections.Generic;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;
using Janus.ExtensionUI;
using Janus.Crestron.Liberty.IPEX6000;
using Janus.Debug;

namespace ExtensionSolution
{
    /// <summary>
    /// Six-preset video wall extension. Preset names and commands arrive as user attributes and are
    /// kept in fixed six-slot lists indexed by preset number minus one.
    /// </summary>
    public class Extension : EUIExtensionDevice
    {

        // Console
        public void ConsoleCommand(string cmd)
        {
            // Only the first word selects the handler; the whole split array, including that word,
            // is passed on.
            string[] commandSplit = cmd.Split(' ');
            if(commandSplit[0].ToLower().Contains("debug"))
            {
                Janus.Debug.Debug.ConsoleCommand(commandSplit);
            }

        }
        /// <summary>
        /// One logger shared by all instances, tagged with this type's full name.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Extension).FullName);

        #region Variables
        private EUIDefinition _ui;
        private EUILayout _homePage;
        private EUIButton _presetButton1;
        private EUIButton _presetButton2;
        private EUIButton _presetButton3;
        private EUIButton _presetButton4;
        private EUIButton _presetButton5;
        private EUIButton _presetButton6;
        private EUISubHeader _headerText;

        private bool _uiCreated = false;

        /// <summary>
        /// Keys 1 to 6 map to the preset buttons; a key minus one indexes the two name lists.
        /// </summary>
        private Dictionary<int, EUIButton> _buttonList;
        private List<String> _presetFriendlyNames;
        private List<String> _presetCmdNames;

        private ArrangerComms _arrangerComms;
        #endregion

        public Extension() : base()
        {
            // Init loaded objects
            _buttonList = new Dictionary<int, EUIButton>();
            // Six slots must exist up front so attribute updates can assign by index; an empty
            // entry means the preset is unset.
            _presetFriendlyNames = new List<string>() {"", "", "", "", "", ""};
            _presetCmdNames = new List<string>() {"", "", "", "", "", ""};


            // Create a new Arranger Comms object
            _arrangerComms = new ArrangerComms();
        }
        /// <summary>
        /// Initializes the transport, the device protocol variables and the user-interface.
        /// </summary>
        public void Initialize()
        {
            //Create an instance of our transport.
            this.ConnectionTransport = new GenericTransport();

            //Create our device protocol, passing in our transport and the id of this extension.
            ExtensionProtocol protocol = new ExtensionProtocol(this.ConnectionTransport, this.Id);

            //Initialize the abstract class with this device protocol.
            DeviceProtocol = protocol;

            // Must run before subscribing below, and the UI binding further down depends on the
            // protocol being in place.
            DeviceProtocol.Initialize(DriverData);

            // Attribute changes fill the name and command lists that the button handlers read when
            // pressed.
            protocol.UserAttributeChanged += onUserAttributeChanged;

            #region Init the UI

            // If the UI was already created, only the tile is refreshed; otherwise the UI is
            // bound, which later calls OnUICreated and OnUIBound.
            if (_uiCreated)
            {
                OnUIExists();
            }
            else
            {
                BindToUI();
            }
            #endregion

            // Set the connection status and bind the connection status
            Connected = _arrangerComms.Connected;
            // From here on, controller connection changes update Connected through the handler
            // below.
            _arrangerComms.ConnectionStateDelegate = _onHandleConnectionStateDelegate;

            Commit();
        }


        #region Set tiles
        /// <summary>
        /// Does nothing until the UI elements exist, since _ui is null before OnUICreated.
        /// </summary>
        private void setTileProperties()
        {
            if (!_uiCreated)
            {
                return;
            }

            _ui.Tile.Icon = "icGrid";
            _ui.Tile.Status = "";
        }
        #endregion

        #region Init UI Elements

        /// <summary>
        /// Caches the UI elements by their ids. A missing id leaves the field null because of the
        /// "as" casts. Adding to _buttonList a second time would throw on the duplicate keys.
        /// </summary>
        protected override void OnUICreated(EUIDefinition ui)
        {
            DBG.d("OnUICreated");

            _ui = ui;

            _homePage = ui["HomePage"] as EUILayout;
            _presetButton1 = ui["PresetButton1"] as EUIButton;	
            _presetButton2 = ui["PresetButton2"] as EUIButton;	
            _presetButton3 = ui["PresetButton3"] as EUIButton;	
            _presetButton4 = ui["PresetButton4"] as EUIButton;	
            _presetButton5 = ui["PresetButton5"] as EUIButton;	
            _presetButton6 = ui["PresetButton6"] as EUIButton;
            _headerText = ui["HeaderText"] as EUISubHeader;	

            _buttonList.Add(1, _presetButton1);
            _buttonList.Add(2, _presetButton2);
            _buttonList.Add(3, _presetButton3);
            _buttonList.Add(4, _presetButton4);
            _buttonList.Add(5, _presetButton5);
            _buttonList.Add(6, _presetButton6);
           
            _uiCreated = true;

            
            
        }
    
        /// <summary>
        /// Each handler reads the command list when pressed, so later attribute changes take effect
        /// without rebinding. An empty command is still passed to LoadPreset.
        /// </summary>
        protected override void OnUIBound(EUIDefinition ui)
        {
            DBG.d("OnUIBound");

            _presetButton1.Action.OnCommand += (sender, e) =>
            {
                DBG.i("Preset Button 1 Has been pressed");
                _arrangerComms.LoadPreset(_presetCmdNames[0]);
            };
            _presetButton2.Action.OnCommand += (sender, e) =>
            {
                DBG.i("Preset Button 2 Has been pressed");
                _arrangerComms.LoadPreset(_presetCmdNames[1]);
            };
            _presetButton3.Action.OnCommand += (sender, e) =>
            {
                DBG.i("Preset Button 3 Has been pressed");
                _arrangerComms.LoadPreset(_presetCmdNames[2]);
            };
            _presetButton4.Action.OnCommand += (sender, e) =>
            {
                DBG.i("Preset Button 4 Has been pressed");
                _arrangerComms.LoadPreset(_presetCmdNames[3]);
            };
            _presetButton5.Action.OnCommand += (sender, e) =>
            {
                DBG.i("Preset Button 5 Has been pressed");
                _arrangerComms.LoadPreset(_presetCmdNames[4]);
            };
            _presetButton6.Action.OnCommand += (sender, e) =>
            {
                DBG.i("Preset Button 6 Has been pressed");
                _arrangerComms.LoadPreset(_presetCmdNames[5]);
            };

            _headerText.Label = "Select video wall preset to recall";

            setTileProperties();
            // Applies any names that arrived before the UI was bound.
            _updatePresetButtons();
            Commit();
        }
        /// <summary>
        /// Shows and labels only the buttons that have a name. A button whose name is empty is left
        /// as it is and is not hidden here.
        /// </summary>
        private void _updatePresetButtons()
        {
            if (!_uiCreated)
            {
                return;
            }

            foreach (KeyValuePair<int, EUIButton> button in _buttonList)
            {
                // Check if button is assigned a valid name
                if (!String.IsNullOrEmpty(_presetFriendlyNames[button.Key - 1]))
                {
                    button.Value.Visible = true;
                    button.Value.Label = _presetFriendlyNames[button.Key - 1];
                }
            }
            Commit();
        }
        private void OnUIExists()
        {
            _uiCreated = true;
            setTileProperties();
        }
        #endregion

        #region Event Handler from User Attributes
        /// <summary>
        /// Routes an attribute id to a list slot. For example "PresetCmd4" gives slot 3. The digits
        /// must be 1 to 6: other values throw on the list index, and values that do not fit a short
        /// throw in short.Parse.
        /// </summary>
        private void onUserAttributeChanged(object sender, UserAttributesEventArgs e)
        {
            
            DBG.v(String.Format("onUserAttributeChanged - attributeId : {0}", e.attributeId));

            // check if we are updating the friendly names
            var presetFriendlyNamesMatch = System.Text.RegularExpressions.Regex.Match(e.attributeId, @"(PresetFriendyName)(\d+)");
            var presetCmdNameMatch = System.Text.RegularExpressions.Regex.Match(e.attributeId, @"(PresetCmd)(\d+)");
            // The name pattern is tested first. An id matching both patterns only updates the
            // name.
            if (presetFriendlyNamesMatch.Success)
            {
                int presetNumber = short.Parse(presetFriendlyNamesMatch.Groups[2].Value) - 1; // Make zero based

                // ONLY change the name if there is a new one
                if (!String.IsNullOrEmpty(e.stringAttributeValue))
                    _presetFriendlyNames[presetNumber] = e.stringAttributeValue;
                
                
            }
            // Check if we are updating the preset commands
            else if (presetCmdNameMatch.Success)
            {
                int presetNumber = short.Parse(presetCmdNameMatch.Groups[2].Value) - 1; // Make zero based

                // ONLY change the name if there is a new one
                if (!String.IsNullOrEmpty(e.stringAttributeValue))
                    _presetCmdNames[presetNumber] = e.stringAttributeValue;
                
            }
            // To debug the driver, console commands can be entered through the Support attribute
            else
            {
                switch (e.attributeId)
                {
                    case "Support":
                        ConsoleCommand(e.stringAttributeValue);
                        break;
                }
            }
            // Runs after every attribute, including Support, so labels follow each name change.
            _updatePresetButtons();
            DBG.v("onUserAttributeChanged - No Errors Here");
        }
        #endregion


        /// <summary>
        /// Recalls a Video Wall by preset name
        /// </summary>
        /// <param name="value">Preset Name</param>
        [ProgrammableOperation("Recall Video Wall Preset")]
        public void ActionRecallPreset(string value)
        {
            // Unlike the buttons, this path skips empty commands.
            if (!string.IsNullOrEmpty(value))
                _arrangerComms.LoadPreset(value);
        }



        #region Abstract Method Implementations
        /// <summary>
        /// This method is called on drivers using a single-dimensional collection of properties.
        /// </summary>
        /// <typeparam name="T">The type of property the user wishes to retrieve.</typeparam>
        /// <param name="propertyKey">The case insensitive key to look up that value.</param>
        /// <param name="value">The value of the property the user wishes to set.</param>
        /// <returns>The result of the set operation</returns>
        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {

            // Properties are not stored; this only commits and always reports success.
            Commit();
            return new OperationResult(OperationResultCode.Success);
        }

        /// <summary>
        /// This method is called on drivers using two-dimensional collections of properties to set a
        /// property value.
        /// </summary>
        /// <typeparam name="T">The type of property the user wishes to set.</typeparam>
        /// <param name="objectId">The case insensitive key to access the sub-dictionary.</param>
        /// <param name="propertyKey">The case insensitive key to access that value.</param>
        /// <param name="value">The value of the property the user wishes to set.</param>
        /// <returns>The result of that set operation</returns>
        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            return new OperationResult(OperationResultCode.Success);
        }

        #endregion



        /// <summary>
        /// Handles a change in the connection status.
        /// </summary>
        /// <param name="state">State</param>
        /// <param name="status">Status</param>
        private void _onHandleConnectionStateDelegate(ushort state, SimplSharpString status)
        {
            Connected = state == 1;
        }

        #region Dispose
        ///<summary>
        /// Gets called on ProgramStop
        ///</summary>
        public override void Dispose()
        {
            DBG.d("Dispose()");

            base.Dispose();
        }
        #endregion

    }
}
