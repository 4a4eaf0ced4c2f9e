using System.Text.Json.Serialization;

namespace TalleZa
{
    public enum SettingTag
    {
        Hidden = 1,
        Visible = 2,
        Dropdown = 3
    }

    public enum SettingCardinality
    {
        Singular, // used for a single setting
        Dropdown, // used for settings with multiple options but only one can be selected at a time, e.g. baudrate
        Array // used for linearisation tables mainly
    }

    public class Setting
    {
        public string Name { get; set; }
        public object[] Values { get; set; }
        public SettingTag[] Tags;
        public SettingCardinality SettingCardinality { get; set; }

        public object SelectedItem { get; set; } // represents the current value

        public int Index { get; set; } // index in the json document

        /// <summary>
        /// Initializes a new instance of the <see cref="Setting"/> class.
        /// </summary>
        /// <param name="name">The name of the setting formatted like `Baudrate` (no answers should contain spaces and be replaced by underscores)</param>
        /// <param name="values">An object array of values (only multiple allowed when it is used as a dropdown menu or table (2d))</param>
        /// <param name="tags">Array of setting tags</param>
        /// <param name="settingCardinality">How many answers are possible per setting: Singular = 1 answer, only used for the first two on dropdown = multiple but only one can be set as the current value, array = multiple values are set as the current</param>
        /// <param name="selectedItem"> current value</param>
        public Setting(string name, object[] values, SettingTag[] tags, SettingCardinality settingCardinality, object selectedItem = null, int index = -1)
        {
            Name = name;
            SettingCardinality = settingCardinality;
            Tags = tags;
            SelectedItem = selectedItem;
            Index = index;
            Values = values;
            // A Singular setting always takes values[0] as its current value, overriding
            // selectedItem. An empty or null values array throws here.
            if (settingCardinality == SettingCardinality.Singular)
            {
                SelectedItem = values[0];
            }
        }

        /// <summary>
        /// A string representatn of the setting - used mostly for debugging purposes
        /// </summary>
        public override string ToString()
        {
            switch (SettingCardinality)
            {
                case SettingCardinality.Singular:
                    return "The setting " + Name + " has the value " + SelectedItem?.ToString();
                case SettingCardinality.Dropdown:
                    // When the first value does not parse as a number, the dropdown is reported as
                    // a boolean setting instead of listing its options.
                    if (!float.TryParse(Values[0].ToString(), out float throwaway))
                    {
                        return "The setting " + Name + " is a boolean setting and the currently selected value is " + SelectedItem?.ToString();
                    }
                    else
                    {
                        string dropdownValues = "";
                        foreach (var answer in Values)
                        {
                            dropdownValues += answer.ToString() + "; ";
                        }
                        // Drops the trailing "; " separator, e.g. "9600; 19200; " becomes "9600;
                        // 19200". An empty Values array makes the length negative and Substring
                        // throws.
                        return "The setting " + Name + " has the dropdown values " + dropdownValues.Substring(0, dropdownValues.Length - 2) + " and the currently selected item is " + SelectedItem?.ToString();
                    }

                case SettingCardinality.Array:
                    string output = "[";
                    foreach (var val in Values)
                    {
                        output += val.ToString() + ", ";
                    }
                    // Removes the trailing ", ". With an empty Values array, output is just "[",
                    // so Length - 2 is negative and Substring throws.
                    output = output.Substring(0, output.Length - 2) + "]";
                    return "The setting " + Name + " is an array and has the  values " + output;
                default:
                    return "The setting is malformed";
            }
        }
    }
}
