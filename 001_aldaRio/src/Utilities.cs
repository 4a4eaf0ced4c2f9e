/*
 * Collects display and device helpers around one WPF value converter. Convert turns enum tabs,
 * doubles and camel-case names into display text, and FormatNames and FormatCamelCase do the name
 * splitting. The static methods flatten settings for display, detect serial port changes, match
 * devices by instance id, show error boxes, validate typed input and cache pages by type.
 * PreviousPorts and the page list are static, so all callers share one port snapshot and one
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using TalleZa;
using Windows.Devices.Enumeration;

namespace aldaRio
{
    public class Utilities : IValueConverter
    {
        /// <summary>
        /// The last port list seen by CheckSerialPortsStatic; it is null until the first call,
        /// which therefore always reports a change.
        /// </summary>
        private static string[] PreviousPorts;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is EvneRexTab)
            {
                var input = (EvneRexTab)value;

                // The value's name finds its enum field; a value that is not a named member gives
                // null and falls back to the upper-cased ToString.
                var field = value.GetType().GetField(value.ToString());
                var attribute = field != null ? Enumerable.FirstOrDefault(field.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>()) : null;

                string T = (attribute != null ? attribute.Description.ToUpper() : null);
                if(T == null)
                {
                    T = value.ToString().ToUpper();
                }
                return T;
            }
            else if(value is double)
            {
                double doubleValue = (double)value;
                // Guarantees a decimal point so whole numbers show as e.g. "3.0" instead of "3"; a
                // number that has the culture's decimal separator already is shown as it is.
                return ((doubleValue.ToString() ?? "").Contains(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ? doubleValue.ToString() : doubleValue.ToString() + ".0");
            }
            else if(value as string == "")
            {
                return "";
            }
            else
            {
                if (value is string)
                {
                    return FormatNames((string)value);
                }

                else return value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Formats the part before the first underscore as words and adds the next part as a
        /// bracketed suffix, camel-cased only when longer than three characters. For example,
        /// "axis2Offset_left" gives "Axis 2 Offset [Left]" and "speed_mm" gives "Speed [mm]". Parts
        /// after the second are dropped.
        /// </summary>
        public static string FormatNames(string name)
        {
            string baseName = "";
            string suffix = "";

            string[] split = name.Split("_");
            if (split.Length > 1)
            {
                baseName = split[0];
                suffix = split[1];
            }
            else if (split.Length == 1)
            {
                baseName = split[0];
            }
            string formattedName = FormatCamelCase(baseName);
            if (suffix.Length > 3)
            {
                suffix = FormatCamelCase(suffix);
            }
            return suffix != "" ? formattedName + " [" + suffix + "]" : formattedName;
        }

        public static bool IsNumber(char c)
        {
            return (c >= '0') && (c <= '9');
        }

        /// <summary>
        /// Upper-cases the first character and puts a space before each capital that starts a word
        /// and before the first digit of a run, so "axis2Offset" becomes "Axis 2 Offset".
        /// Consecutive capitals stay joined as an acronym, but a capital in the last position is
        /// always spaced off. The input must not be empty.
        /// </summary>
        public static string FormatCamelCase(string input)
        {
            string result = input[0].ToString().ToUpper();
            for (int i = 1; i < input.Length; i++)
            {
                if (input[i] >= 'A' && input[i] <= 'Z')
                {
                    if (i + 1 < input.Length)
                    {
                        if (input[i + 1] >= 'A' && input[i+1] <= 'Z')
                        {
                            // A capital followed by another capital stays joined as an acronym
                            // unless it follows a digit or a lowercase letter.
                            if (i > 0 && (IsNumber(input[i - 1]) || (input[i - 1] >= 'a' && input[i - 1] <= 'z')))
                                result += " " + input[i];
                            else
                                result += input[i];
                        }
                        else
                            result += " " + input[i];
                    }
                    else
                        result += " " + input[i];
                }
                else if (IsNumber(input[i]))
                {
                    if (i > 0)
                    {
                        if(!IsNumber(input[i-1]))
                            result += " " + input[i];
                        else
                            result += input[i];
                    }
                }
                else
                    result += input[i];
            }
            return result;
        }
        /// <summary>
        /// Compares relative to the larger magnitude: 1000 and 1000.0005 differ by 0.0005, under
        /// 1000 × 0.000001 = 0.001, so they count as equal. Two zeros are equal, but zero is never
        /// equal to a non-zero value, however small.
        /// </summary>
        public static bool AreFloatsEqual(float a, float b, float relTolerance=0.000001f)
        {
            float absDif = System.Math.Abs(a - b);
            float mA = System.Math.Abs(a), mB = System.Math.Abs(b);

            float largest = System.Math.Max(mA, mB);

            return (absDif <= largest * relTolerance);
        }

        /// <summary>
        /// Same rule with a default tolerance of about 1e-14; the tolerance parameter is a float
        /// and is widened to double for the multiply.
        /// </summary>
        public static bool AreDoubleEqual(double a, double b, float relTolerance = 0.00000000000001f)
        {
            double absDif = System.Math.Abs(a - b);
            double mA = System.Math.Abs(a), mB = System.Math.Abs(b);

            double largest = System.Math.Max(mA, mB);

            return (absDif <= largest * relTolerance);
        }

        /// <summary>
        /// Keeps settings not tagged Hidden, or all of them when inHouse is set; | evaluates both
        /// sides but gives the same result as ||. Each Array setting is replaced by one
        /// single-value Setting per element, with j as the last argument and the name only on the
        /// first, so a three-element array gives three rows.
        /// </summary>
        public static ObservableCollection<Setting> ConvertSettingsListToSettingsObservable(List<Setting> settings, bool inHouse) 
        {
            ObservableCollection<Setting> settings_observable = [];
            for(int i=0;i< settings.Count();i++) 
            {
                var setting = settings[i];
                if (!setting.Tags.Contains(SettingTag.Hidden) | inHouse)
                {
                    if(setting.SettingCardinality == SettingCardinality.Array)
                    {
                        for(int j = 0;j < ((object[]) setting.Values).Length; j++)
                        {
                            var newSetting = new Setting(j == 0 ? setting.Name : "", new object[] { ((object[])setting.Values)[j] }, setting.Tags, default, null, j);
                            
                            settings_observable.Add(newSetting);
                        }
                        continue;
                    }
                    settings_observable.Add(setting);
                }
            }
            return settings_observable;
        }
        /// <summary>
        /// Cuts from "COM" to one character before the end, so "USB Serial (COM3)" gives "COM3".
        /// The text must contain "COM" followed by the number and one trailing character.
        /// </summary>
        public static string ParsePort(string port) 
        {
            int indexofCom = port.IndexOf("COM");
            return port.Substring(indexofCom, port.Length - indexofCom-1);
        } 

        public static bool CheckSerialPortsStatic()
        {
            string[] portNames = SerialPort.GetPortNames();
            // Returns true on the first call and whenever the names or their order differ from the
            // last snapshot, which it then replaces; an unchanged list gives false.
            if (PreviousPorts == null || !portNames.SequenceEqual(PreviousPorts))
            {
                PreviousPorts = portNames;
                return true;
            }

            return false;
        }

        public static async Task<List<DeviceInformation>> GetDeviceNames()
        {
            // Returns every device interface Windows reports for the single interface class named
            // in the query.
            string query = "System.Devices.InterfaceClassGuid:=\"{A5DCBF10-6530-11D2-901F-00C04FB951ED}\"";
            var devices = await DeviceInformation.FindAllAsync(query);
            return devices.ToList();
        }

        /// <summary>
        /// Matches an enabled interface whose display name contains "com" in any case and whose
        /// instance id holds the fixed id fragment. device gets the display name once the first
        /// test passes, so it can be set while the method returns false.
        /// </summary>
        public static bool CheckDeviceType(DeviceInformation deviceInformation, out string device)
        {
            device = "";
            if(bool.Parse(deviceInformation.Properties["System.Devices.InterfaceEnabled"].ToString()) && deviceInformation.Properties["System.ItemNameDisplay"].ToString().ToLower().Contains("com"))
            {
                string deviceId = deviceInformation.Properties["System.Devices.DeviceInstanceId"].ToString();
                device = (string)deviceInformation.Properties["System.ItemNameDisplay"];
                if (deviceId.Contains("VID_0483&PID_A4C7"))
                {
                    return true;
                }
            }

            return false;
        }

        public static void DisplayErrorMessage(string messageBoxText, string caption)
        {
            MessageBoxButton button = MessageBoxButton.OK;
            MessageBoxImage icon = MessageBoxImage.Error;

            MessageBoxResult messageBoxResult = MessageBox.Show(messageBoxText, caption, button, icon, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly);
        }

        public static void DisplayErrorMessage(API_Error error)
        {
            // NO_ERROR shows nothing, so callers can pass any API result straight through.
            if (error == API_Error.NO_ERROR) return;

            MessageBoxButton button = MessageBoxButton.OK;
            MessageBoxImage icon = MessageBoxImage.Error;

            string messageBoxText = EvneRexAPI_ErrorHandler.GetDescription(error);

            MessageBox.Show(messageBoxText, "API error", button, icon, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// The expected type comes from the first element of Values. Text for a bool must parse as
        /// one, and text for a string may hold only printable ASCII 32–126, so an empty string
        /// passes. Every other type must parse as a double under the en-US culture set at startup.
        /// </summary>
        public static bool VerifyInputType(Setting s, string Value) 
        {
            if(((object[])s.Values)[0].GetType() == typeof(bool)) return bool.TryParse(Value,out _);
            if (((object[])s.Values)[0].GetType() == typeof(string))
            {
                foreach(char c in Value)
                {
                    if(c < 32 || c > 126)
                    {
                        return false;
                    }
                }
                return true;
            }

            return double.TryParse(Value, out _);
        }

        /// <summary>
        /// Shared page cache; Navigate hands back a cached instance instead of the new one, so a
        /// page keeps its state between visits.
        /// </summary>
        static List<Page> pages = new List<Page>();

        /// <summary>
        /// Returns the first cached page of the same type, where two channel-based pages must also
        /// have equal channels; a miss caches the given page and returns it. On a hit the passed
        /// page goes unused, so callers must use the return value.
        /// </summary>
        public static Page Navigate(Page pageToNavigateTo) 
        {
            foreach (var page in pages)
            {
                if (page.GetType() == pageToNavigateTo.GetType())
                {
                    if(pageToNavigateTo is IChannelBasedPage channelBasedNavigationPage)
                    {
                        if (page is IChannelBasedPage channelBasedCachedPage)
                        {
                            if (!(channelBasedNavigationPage.channel == channelBasedCachedPage.channel)) continue;
                        }
                    }
                    return page;
                }
            }

            pages.Add(pageToNavigateTo);

            return pageToNavigateTo;
        }

        /// <summary>
        /// Rebuilds the cache keeping only FlashingPage instances, so every other page type is used
        /// fresh on its next navigation.
        /// </summary>
        public static void ClearPageCache() 
        {
            List<Page> foundPages = new List<Page>();
            foreach (var page in pages)
            {
                if (page.GetType() == typeof(FlashingPage))
                {
                    foundPages.Add(page);
                }
            }
            pages = new List<Page>();
            pages.AddRange(foundPages);
        }

        public static void UncachePage(Page page) 
        {
            // Matches are gathered first and removed afterwards because removing from pages inside
            // its own foreach would throw. Every cached page of that type goes, whatever its
            // channel.
            List<Page> foundPages = new List<Page>();
            foreach (var pg in pages)
            {
                if (pg.GetType() == page.GetType())
                {
                    foundPages.Add(pg);
                }
            }
            foreach (var pg in foundPages)
            {
                pages.Remove(pg);
            }
        }
    }
}
