using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace TalleZa
{
    /// <summary>
    /// Handles everything needed to parse JSON
    /// </summary>
    public class JsonManager
    {
        #region members
        JsonObject _root;
        Dictionary<string, byte> _commands;
        Dictionary<string, string> _info;
        List<Setting> _settings;
        List<Setting> _linearisationData;
        #endregion

        /// <summary>
        /// Parses a json represented as a byte array.
        /// </summary>
        /// <param name="data">A byte array encoding a json string.</param>
        /// <param name="error">An API_Error.</param>
        /// <returns>True if successfull, else false.</returns>
        public bool ByteArray2JSON(byte[] data, out API_Error error)
        {
            // ASCII decoding turns every non-ASCII byte into '?', so device text must stay within
            // ASCII.
            var json = Encoding.ASCII.GetString(data);
            return String2JSON(json, out error);
        }

        /// <summary>
        /// Converts the internally stored json object into a byte array.
        /// </summary>
        /// <param name="error">An API_Error.</param>
        /// <returns>A byte array containing the internally encoded json string.</returns>
        public byte[] JSON2ByteArray(out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(new[] { _root != null }, new[] { API_Error.JSON_NULL }, out error);

            if(res.IsValid)
            {
                return Encoding.ASCII.GetBytes(JsonSerializer.Serialize(_root));
            }
            else
            {
                return [];
            }
        }

        /// <summary>
        /// Converts an internally stored json string into a byte representation.
        /// </summary>
        /// <param name="jsonString">A string containing json.</param>
        /// <param name="error">An API_Error.</param>
        /// <returns>True if successfull, else false.</returns>
        public bool String2JSON(string jsonString, out API_Error error)
        {
            ValidationResult res;
            res = EvneRexAPI_ErrorHandler.Check(
                new[] { jsonString != "" },
                new[] { API_Error.EMPTY_PARAMETER },
                out error,
                false);

            if (!res.IsValid)
            {
                return false;
            }

            // gets rid of a faulty char at the end sent by the EvneRex
            if (jsonString.Last() == '\0')
            {
                jsonString = jsonString.Substring(0, jsonString.Length - 1);
            }

            try
            {
                // Deserialize returns null for the literal "null", which the following check
                // reports as JSON_NULL.
                _root = JsonSerializer.Deserialize<JsonObject>(jsonString);
            }
            catch (JsonException)
            {
                error = API_Error.JSON_PARSING;
                return false;
            }

            res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null },
                new[] { API_Error.JSON_NULL },
                out error,
                false);

            // sorts the json into the respective headers
            if (res.IsValid)
            {
                // Evaluation stops at the first failure, so with malformed commands the settings
                // and linearisation lists keep their previous contents.
                return SetCommands(out error) && SetSettings(out error) && SetLinearisation(out error);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Parses a List of Setting to a string containing json.
        /// </summary>
        /// <param name="settings">A list of anew settings to be parsed.</param>
        /// <param name="error">An API_Error.</param>
        /// <returns>A json encoded as an string object.</returns>
        public string ParseSettingsListToString(List<Setting> settings, out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] {settings.Count > 0 },
                new[] { API_Error.EMPTY_PARAMETER },
                out error,
                false);

            if(!res.IsValid)
            {
                return "";
            }

            var jsonObject = new JsonObject();

            jsonObject.Add("Settings", ParseSettingsListToJson(settings, out error));

            res = EvneRexAPI_ErrorHandler.Check(
                new[] { jsonObject["Settings"].AsObject().Count > 0 },
                new[] { API_Error.JSON_NULL },
                out error,
                false);

            return res.IsValid ? jsonObject.ToString() : "";
        }

        /// <summary>
        /// Alters the linearisation data locally within the root object of this object.
        /// </summary>
        /// <param name="numPoints">A float encoding the number of linearisation points.</param>
        /// <param name="measuringDistance">A float encoding the new measuring distance of the sensor.</param>
        /// <param name="calibrationType">The calibration type.</param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SetCalibrationParameters(float numPoints, float? measuringDistance, string calibrationType, out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null },
                new[] { API_Error.JSON_NULL },
                out error,
                false);

            if(res.IsValid)
            {
                if(measuringDistance != null)
                {
                    // Both keys must already exist; a missing "Settings" or "Linearisation__h_"
                    // object makes the '!' access throw.
                    _root["Settings"]!.AsObject()["measurementRange__h_"] = (float)measuringDistance;
                }
                // The point count is stored under the calibration type name as a JSON number.
                _root["Linearisation__h_"]!.AsObject()[calibrationType] = numPoints;
            }

            return res.IsValid;
        }

        /// <summary>
        /// Searches the root json.
        /// </summary>
        /// <param name="propertyName">The value to search for.</param>
        /// <param name="ObejectToBeSearched"></param>
        /// <returns></returns>
        public string SearchRootJson(string propertyName, JsonObject ObjectToBeSearched = null)
        {
            if (_root != null)
            {
                // The whole tree from the root is searched; the second argument is ignored.
                return GetJsonElementByPropertyName(propertyName, _root);
            }
            else
            {
                Trace.WriteLine("Root was null");
                return "";
            }
        }

        /// <summary>
        /// Recursively checks the internally stored json for a specific key and returns it.
        /// </summary>
        /// <param name="propertyName">The value to search for.</param>
        /// <param name="ObejectToBeSearched"></param>
        /// <returns></returns>
        public string GetJsonElementByPropertyName(string propertyName, JsonObject ObjectToBeSearched = null)
        {
            string jsonParam = "";
            string tempRes = "";

            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null, propertyName != "" },
                new[] { API_Error.JSON_NULL, API_Error.EMPTY_PARAMETER },
                false);

            // throwing because this is a helper method. Compiling after passing null with not: "?" param should not be possible.
            if(ObjectToBeSearched == null)
            {
                throw new Exception();
            }

            // A match at the current level wins over any deeper match with the same name.
            if (ObjectToBeSearched.ContainsKey(propertyName))
            {
                //found it, it will need converting later with .parse<type>
                jsonParam = ObjectToBeSearched[propertyName].ToString();
            }
            else
            {
                // we could not find it at the top level, so delve through the layers.
                if(ObjectToBeSearched.ToDictionary().Keys.Count == 0)
                {
                    return "";
                }

                // Nested objects are searched in order, and a later hit overwrites an earlier one,
                // so the last match in document order is returned.
                foreach(string key in ObjectToBeSearched.ToDictionary().Keys)
                {
                    // tempRes is not reset between keys, so once set it is reassigned on each
                    // later key.
                    if (ObjectToBeSearched[key] is JsonObject)
                    {
                        tempRes = GetJsonElementByPropertyName(propertyName, ObjectToBeSearched[key].AsObject());
                    }

                    if (tempRes != "")
                    {
                        jsonParam = tempRes;
                    }
                }
            }
            return jsonParam;
        }

        /// <summary>
        /// Gets the internally stored info json.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Dictionary<string,string> GetInfoDictionary(out API_Error error)
        {
            // The cache is reset on every call, so the dictionary returned earlier is no longer
            // the field's one.
            _info = [];

            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null},
                new[] { API_Error.JSON_NULL },
                out error,
                false);

            if(res.IsValid)
            {
                // Info values are stored as their JSON text, so numbers and bools become strings.
                var kvps = _root["Info"].AsObject().ToDictionary();

                foreach (var (key, value) in kvps)
                {
                    var str =  value.ToString();
                    _info.Add(key, str);
                }

                return _info;
            }
            else
                return [];
        }

        /// <summary>
        /// Gets the internally stored StreamInfo json.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Dictionary<string,StreamingDataPacket> GetStreamingDictionary(out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null },
                new[] { API_Error.JSON_NULL },
                out error,
                false);

            if (res.IsValid)
            {
                JsonObject tempStreaminfo = _root["StreamInfo"].AsObject();

                var Dict = new Dictionary<string,StreamingDataPacket>();

                string[] names = new string[tempStreaminfo.Count];
                for (int i = 0; i < tempStreaminfo.Count; i++)
                {
                    // Indexing a JsonObject by int reads its i-th property in document order.
                    JsonObject streamElement = tempStreaminfo[i].AsObject();

                    if (streamElement == null)
                    {
                        continue;
                    }

                    string itemName = "";
                    string itemUnit = "";
                    string itemType = "";

                    // Fields inside each stream element carry its 1-based position in their key,
                    // e.g. the third element must use "name3", "unit3" and "type3".
                    if (streamElement.TryGetPropertyValue("name" + (i + 1).ToString(), out JsonNode? value))
                    {
                        itemName = value.GetValue<string>();
                    }
                    if (streamElement.TryGetPropertyValue("unit" + (i + 1).ToString(), out JsonNode? valu))
                    {
                        itemUnit = valu.GetValue<string>();
                    }
                    if (streamElement.TryGetPropertyValue("type" + (i + 1).ToString(), out JsonNode? v))
                    {
                        itemType = v.GetValue<string>();

                    }

                    // An element whose type is not float, int, uint or bool is left out of the
                    // result, and a repeated name makes Dictionary.Add throw.
                    switch (itemType)
                    {
                        case "float":
                            var item = new StreamingDataPacket() { name = itemName, unit = itemUnit, t = typeof(float) };
                            Dict.Add(itemName, item);
                            break;
                        case "int":
                            var itemI = new StreamingDataPacket() { name = itemName, unit = itemUnit, t = typeof(int) };
                            Dict.Add(itemName, itemI);
                            break;
                        case "uint":
                            var itemUI = new StreamingDataPacket() { name = itemName, unit = itemUnit, t = typeof(uint) };
                            Dict.Add(itemName, itemUI);
                            break;
                        case "bool":
                            var itemB = new StreamingDataPacket() { name = itemName, unit = itemUnit, t = typeof(bool) };
                            Dict.Add(itemName, itemB);
                            break;
                    }

                    names[i] = itemName; //add name to master names list
                }

                return Dict;
            }
            else
                return null;
        }

        /// <summary>
        /// The number of channels: one root "Settings" section each ("Settings", "Settings__ch..."),
        /// 0 before a description is read.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfChannels()
        {
            return _root?.Count(entry => entry.Key.StartsWith("Settings")) ?? 0;
        }

        /// <summary>
        /// Checks if the internally stored json object can stream.
        /// </summary>
        /// <returns></returns>
        public bool CanStream()
        {
            // Throws if no JSON has been parsed yet.
            return _root.ContainsKey("StreamInfo");
        }

        /// <summary>
        /// Sets the Commands internally.
        /// </summary>
        /// <param name="error">An API_Error.</param>
        /// <returns></returns>
        public bool SetCommands(out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null },
                new[] { API_Error.JSON_NULL },
                out error,
                false);

            if(res.IsValid)
            {
                _commands = [];
                var data = _root["Commands"].AsObject().ToDictionary();

                bool parseSucceed = true;

                //converts to byte for the commands
                foreach (var (key, value) in data)
                {
                    // Command codes are parsed as invariant-culture floats then cast to byte, so
                    // 3.7 becomes 3; values outside 0 to 255 give no reliable byte.
                    if (float.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float floatValue))
                    {
                        _commands.Add(key, (byte)floatValue);
                    }
                    else
                    {
                        // One bad entry marks the whole command set malformed, but the parsable
                        // commands stay stored.
                        parseSucceed = false;
                    }
                }

                res = EvneRexAPI_ErrorHandler.Check(
                    new[] { parseSucceed },
                    new[] { API_Error.COMMAND_MALFORMED },
                    out error,
                    false);

                return res.IsValid;
            }
            else
                return false;
        }

        /// <summary>
        /// Sets the Settings internally.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        [MemberNotNull(nameof(_settings))]
        public bool SetSettings(out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null, (_settings = JsonToSettingsList(_root, "Settings", out error)).Count() > 0 },
                new[] { API_Error.JSON_NULL, API_Error.SETTING_MALFORMED },
                out error);

            if(!res.IsValid)
            {
                // A failed parse leaves an empty list, not null, which the [MemberNotNull]
                // attribute relies on.
                _settings = [];
            }

            return res.IsValid;
        }

        /// <summary>
        /// Sets the linearisation data internally.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SetLinearisation(out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null, (_linearisationData = JsonToSettingsList(_root, "Linearisation__h_", out error)).Count() > 0 },
                new[] { API_Error.JSON_NULL, API_Error.SETTING_MALFORMED },
                out error);

            if (!res.IsValid)
            {
                _linearisationData = [];
            }

            return res.IsValid;
        }

        /// <summary>
        /// Gets a list of settings.
        /// </summary>
        /// <param name="error">An API_Error.</param>
        /// <returns>A list of Settings.</returns>
        public List<Setting> GetInitialSettingList(out API_Error error, string header = "Settings")
        {
            var temp = new List<Setting>();
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null, (temp = JsonToSettingsList(_root, header, out error)).Count() > 0 },
                new[] { API_Error.JSON_NULL, API_Error.SETTING_MALFORMED },
                out error);
            return temp;
        }

        /// <summary>
        /// Gets the internally stored string encoding the entire json.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public string GetJsonAsString(out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null},
                new[] { API_Error.JSON_NULL },
                out error);

            return res.IsValid ? _root.ToString() : "";
        }

        /// <summary>
        /// Gets a specific command.
        /// </summary>
        /// <param name="key">The string key used to get the command from the json.</param>
        /// <param name="error">An API_Error</param>
        /// <returns>THe byte corresponding to the key.</returns>
        public byte? GetCommand(string key, out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _commands != null },
                new[] { API_Error.JSON_NULL },
                out error);

            if (!res.IsValid)
            {
                return null;
            }

            res = EvneRexAPI_ErrorHandler.Check(
                new[] { _commands.TryGetValue(key, out var returnValue) },
                new[] { API_Error.COMMAND_MALFORMED },
                out error);

            return res.IsValid ? returnValue : null;
        }

        /// <summary>
        /// Simply returns the internally stored command dictionary.
        /// </summary>
        /// <param name="error">An API_Error.</param>
        /// <returns></returns>
        public Dictionary<string, byte> GetCommandsDictionary(out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _commands != null },
                new[] { API_Error.JSON_NULL },
                out error);

            return res.IsValid ? _commands : [];
        }

        /// <summary>
        /// Returns the currently available settings for the device.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> GetSettingsList(out API_Error error, string header = "Settings")
        {
            // Only the "Settings" section is kept as a list; another channel's section is parsed
            // from the description.
            if (header != "Settings")
                return GetInitialSettingList(out error, header);
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _settings != null },
                new[] { API_Error.JSON_NULL },
                out error);

            return res.IsValid ? _settings : [];
        }

        /// <summary>
        /// Returns the linearisation tables.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> GetLinearisationTables(out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _linearisationData != null },
                new[] { API_Error.JSON_NULL },
                out error);

            return res.IsValid ? _linearisationData : [];
        }

        /// <summary>
        /// Returns the linearisation data of the device as a string.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public string GetLinearisationDataAsString(out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _linearisationData != null },
                new[] { API_Error.JSON_NULL },
                out error);

            var temp = new JsonObject();
            // _root is read before the validity result is used, so a null root throws here rather
            // than returning "".
            temp.Add("Linearisation__h_", _root["Linearisation__h_"].AsObject().DeepClone());

            return res.IsValid ? temp.ToJsonString() : "";
        }

        /// <summary>
        /// Converts a json string into a list of settings.
        /// </summary>
        /// <param name="json">A string encoding json.</param>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> JsonStringToSettingsList(string json, string header, out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { json != "" },
                new[] { API_Error.JSON_NULL },
                out error);

            // A null _settings means no device JSON has been parsed yet, so there is nothing to
            // merge into.
            if (!res.IsValid || _settings == null)
            {
                return [];
            }

            try
            {
                var jsonObject = JsonSerializer.Deserialize<JsonObject>(json);
                var tempSettings = new List<Setting>();

                res = EvneRexAPI_ErrorHandler.Check(
                    new[] { (tempSettings = JsonToSettingsList(jsonObject, header, out error)).Count() > 0 },
                    new[] { API_Error.SETTING_MALFORMED },
                    out error);

                if (!res.IsValid)
                {
                    return [];
                }

                // Incoming "Settings" entries replace stored ones of the same name in place; names
                // not already known are ignored and order is kept.
                if (header == "Settings")
                {
                    foreach (var setting in tempSettings)
                    {
                        for (int i = 0; i < _settings.Count; i++)
                        {
                            if (setting.Name == _settings[i].Name)
                            {
                                _settings[i] = setting;
                            }
                        }
                    }
                }
                else
                {
                    // Other headers are returned as parsed without touching stored state.
                    return tempSettings;
                }

                return _settings;
            }
            catch (Exception)
            {
                res = EvneRexAPI_ErrorHandler.Check(
                    [false],
                    new[] { API_Error.JSON_PARSING },
                    out error);

                return [];
            }
        }

        #region privateMethods
        /// <summary>
        /// Converts a json object into a list of settings.
        /// </summary>
        /// <param name="obj">A JsonObject</param>
        /// <param name="objectName">The name of the Property in the obejct to be parsed.</param>
        /// <param name="error">An API_Error.</param>
        /// <returns></returns>
        private List<Setting> JsonToSettingsList(JsonObject obj, string objectName, out API_Error error)
        {
            // A json not parsed yet, or one without an objectName object, gives an empty list.
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { obj?.Count > 0 && obj[objectName] is JsonObject },
                new[] { API_Error.JSON_NULL },
                out error);

            if (!res.IsValid)
            {
                return [];
            }

            var settings = new List<Setting>();

            var jsonObject = obj[objectName].AsObject();

            foreach (KeyValuePair<string, JsonNode> entry in jsonObject)
            {
                Setting? setting = ParseJsonObjectToSetting(entry, out error);

                res = EvneRexAPI_ErrorHandler.Check(
                    new[] { setting != null },
                    new[] { API_Error.OBJECT_NULL },
                    out error,
                    false);

                if (res.IsValid)
                {
                    settings.Add(setting);
                }
            }
            return settings;
        }

        /// <summary>
        /// Parses an entkry of the json into a setting.
        /// </summary>
        /// <param name="entry">The json element to be parsed into a serting.</param>
        /// <param name="error"></param>
        /// <returns></returns>
        private Setting? ParseJsonObjectToSetting(KeyValuePair<string, JsonNode> entry, out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { entry.Key != "" },
                new[] { API_Error.EMPTY_PARAMETER },
                out error,
                false);

            if (!res.IsValid)
            {
                return null;
            }

            SettingTag[] postfixes = ParsePostfixes(entry.Key, out error);
            Setting? setting = null;
            switch (entry.Value?.GetValueKind() ?? JsonValueKind.Null)
            {
                case JsonValueKind.Array:

                    // we need to know wether to check for floats or strings 
                    switch (entry.Value.AsArray()[0].GetValueKind())
                    {
                        // floats
                        case JsonValueKind.Number:
                            var numberArray = new double[entry.Value.AsArray().Count];
                            for (int i = 0; i < numberArray.Length; i++)
                            {
                                numberArray[i] = entry.Value.AsArray()[i].GetValue<double>();
                            }

                            if (postfixes.Contains(SettingTag.Dropdown))
                            {
                                // The first array entry becomes the initial selected item for both
                                // dropdowns and plain arrays.
                                setting = new Setting(entry.Key, numberArray.Select(d => (object)d).ToArray(), postfixes, SettingCardinality.Dropdown, numberArray[0]);
                            }
                            else
                            {
                                setting = new Setting(entry.Key, numberArray.Select(d => (object)d).ToArray(), postfixes, SettingCardinality.Array, numberArray[0]);
                            }
                            break;

                        // strings
                        case JsonValueKind.String:
                            var strings = new string?[entry.Value.AsArray().Count];
                            for (int i = 0; i < strings.Length; i++)
                            {
                                strings[i] = entry.Value.AsArray()[i].GetValue<string>().ToString();
                            }
                            if (postfixes.Contains(SettingTag.Dropdown))
                            {
                                setting = new Setting(entry.Key, strings, postfixes, SettingCardinality.Dropdown, strings[0]);
                            }
                            else
                            {
                                setting = new Setting(entry.Key, strings, postfixes, SettingCardinality.Array, strings[0]);
                            }
                            break;
                        default:
                            Trace.WriteLine("JSON error, received an array with wrnogly typed values");
                            break;

                    }
                    break;
                case JsonValueKind.Number:
                    var numeric = JsonSerializer.Deserialize<double>(entry.Value.AsValue());
                    setting = new Setting(entry.Key, [numeric], postfixes, SettingCardinality.Singular, null);
                    break;
                case JsonValueKind.True:
                    // A bool becomes a two-entry dropdown whose first value and selected item is
                    // the value received.
                    setting = new Setting(entry.Key, [true, false], postfixes, SettingCardinality.Dropdown, true);
                    break;
                case JsonValueKind.False:
                    setting = new Setting(entry.Key, [false, true], postfixes, SettingCardinality.Dropdown, false);
                    break;
                //Should handle the odd "Info": {Name : placeholder case"
                case JsonValueKind.String:
                    setting = new Setting(entry.Key, [entry.Value.ToString()], postfixes, SettingCardinality.Singular, null);
                    break;
                // Null, object and other kinds return a null setting, which JsonToSettingsList
                // drops without failing.
                default:
                    LoggerService.LogMessage(LogLevel.Information, entry.ToString());
                    LoggerService.LogMessage(LogLevel.Information, "Wrongly typed setting received");
                    break;
            }

            return setting;
        }

        /// <summary>
        /// Takes a list of settings and from it constracts a json string object.
        /// </summary>
        /// <param name="settingsNew"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private JsonObject ParseSettingsListToJson(List<Setting> settingsNew, out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { settingsNew.Count > 0 },
                new[] { API_Error.EMPTY_PARAMETER },
                out error);

            if (!res.IsValid)
            {
                return null;
            }

            var json = new JsonObject();

            // iterate over all settings
            // note we are building a new jsonObject of all our settings and overwriting the old root
            // this only works because json is picky about the order the elements need to stay.
            foreach (var s in settingsNew)
            {
                switch (s.SettingCardinality)
                {
                    // we are converting strings like "Array" into json arrays
                    case SettingCardinality.Array:
                        JsonArray jsonArray = [];
                        foreach (var t in s.Values)
                        {
                            jsonArray.Add(t);
                        }
                        json[s.Name] = jsonArray;
                        break;

                    // we are converting strings like "True" into json bools, everything else into json arrays
                    case SettingCardinality.Dropdown:
                        // A dropdown whose selected item reads as "True" or "False" is written
                        // back as a bare JSON bool, the form a bool setting arrived in; any other
                        // dropdown is written as its full value array, not just the selected item.
                        if (bool.TryParse(s.SelectedItem.ToString(), out var settingOutputAsBool))
                        {
                            json[s.Name] = settingOutputAsBool;
                        }
                        else
                        {
                            JsonArray jsonArray2 = [];
                            foreach (var t in s.Values)
                            {
                                jsonArray2.Add(t);
                            }
                            json[s.Name] = jsonArray2;
                        }
                        break;

                    // we extract singular values like "4" and construct numbers or strings out of them.
                    case SettingCardinality.Singular:
                        // Parsing uses the current culture, so in a culture with a comma decimal
                        // separator "0.5" fails here and is written as a string.
                        if (double.TryParse(s.SelectedItem.ToString(), out var settingOutput))
                        {
                            json[s.Name] = settingOutput;
                        }
                        else
                        {
                            json[s.Name] = s.SelectedItem.ToString();
                        }
                        break;
                    // An unknown cardinality discards all settings built so far and returns an
                    // empty object.
                    default:
                        return [];
                }
            }
            return json;
        }

        /// <summary>
        /// Updates the json with a new list of settings individually and then also updates the settings.
        /// </summary>
        /// <param name="settingsNew"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool UpdateSettings(List<Setting> settingsNew, out API_Error error, string header = "Settings")
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null, settingsNew.Count() > 0 },
                new[] { API_Error.JSON_NULL, API_Error.EMPTY_PARAMETER },
                out error);

            if (res.IsValid)
            {
                // The whole section is rebuilt from the given list, so settings not in the list
                // are dropped from the JSON.
                _root[header] = ParseSettingsListToJson(settingsNew, out error);

                // older settings get overwritten
                if (header == "Settings")
                    _settings = settingsNew;
            }

            return res.IsValid;
        }

        /// <summary>
        /// Instead of updating the entire json with all settings, just updates one value in the object queried.
        /// </summary>
        /// <param name="settingsNew"></param>
        /// <param name="entryName"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private bool UpdateJsonEntry(List<Setting> settingsNew, string entryName, out API_Error error)
        {
            _root[entryName] = ParseSettingsListToJson(settingsNew, out error);
            // Success is judged only by the error ParseSettingsListToJson reports.
            return error == API_Error.NO_ERROR;
        }

        /// <summary>
        /// Updates the linearisation data of the device.
        /// </summary>
        /// <param name="settingsNew"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool UpdateLinearisation(List<Setting> settingsNew, out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { _root != null, settingsNew.Count() > 0 },
                new[] { API_Error.JSON_NULL, API_Error.EMPTY_PARAMETER },
                out error);

            if (res.IsValid)
            {
                // LINEARISATION IS OPTIONAL BY DESIGN! SO THE ERROR IS IRRELEVANT
                UpdateJsonEntry(settingsNew, "Linearisation__h_", out error);
            }

            return res.IsValid;
        }


        /// <summary>
        /// Parses the postfix of a setting string into tags like Dropdown means the contained element has values ["True","False"] or similar.
        /// </summary>
        /// <param name="SettingName">The string encoded setting postfix to be parsed.</param>
        /// <param name="error"></param>
        /// <returns></returns>
        public SettingTag[] ParsePostfixes(string SettingName, out API_Error error)
        {
            ValidationResult res = EvneRexAPI_ErrorHandler.Check(
                new[] { SettingName != "" },
                new[] { API_Error.EMPTY_PARAMETER },
                out error);

            if (!res.IsValid)
            {
                return [];
            }

            var extractedPostfixes = new List<string>();

            // Key names are split on '_' to read tags, e.g. "measurementRange__h_" gives
            // ["measurementRange", "", "h", ""], four parts, so the tag is part 2, "h".
            string[] parts = SettingName.Split("_");

            switch (parts.Length)
            {
                // A key without '_' has no tags and yields an empty array.
                case 1:
                    break;
                case 4:
                    extractedPostfixes.Add(parts[2]);
                    break;
                default:
                    // Tags begin at part 2, after name and unit (empty or not), and the last part,
                    // after the trailing '_', is skipped.
                    for (int i = 2; i < parts.Length - 1; i++)
                        extractedPostfixes.Add(parts.ElementAt(i));
                    break;
            }

            var resultPostfixes = new SettingTag[extractedPostfixes.Count];
            for (int i = 0; i < extractedPostfixes.Count; i++)
            {
                switch (extractedPostfixes[i])
                {
                    case "dd":
                        resultPostfixes[i] = SettingTag.Dropdown;
                        break;
                    case "h":
                        resultPostfixes[i] = SettingTag.Hidden;
                        break;
                    // Any tag other than "dd" or "h" maps to Visible, so unknown tags are not
                    // rejected.
                    default:
                        resultPostfixes[i] = SettingTag.Visible;
                        break;
                }
            }
            return resultPostfixes;
        }
        #endregion
    }
}
