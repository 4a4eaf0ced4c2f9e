/*
 * Holds one text command, an optional parameter and the ordered substrings expected back, and
 * tracks how far a reply sequence has matched across calls to EvaluateResponse. Enabled can be
 * bound two ways to a check box, so the UI can switch the command on or off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

namespace aldaRio
{
    internal class STLinkCommand : System.ComponentModel.INotifyPropertyChanged
    {
        public string Command;
        public string Parameter;
        public List<string> ExpectedResponses;

        private int _lastResponseReceived = 0;
        private bool _isEnabled;
        private CheckBox cb;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public STLinkCommand(string command, List<string> expectedResponses, CheckBox cb, string parameter = "", bool isEnabled = true) 
        {
            Command = command;
            Parameter = parameter;
            ExpectedResponses = expectedResponses;

            _isEnabled = isEnabled;
            this.cb = cb;

            // With a check box given, its IsChecked follows Enabled, and ticking it writes back
            // through the setter, which raises PropertyChanged.
            if(cb != null)
            {
                Binding b = new Binding("Enabled")
                {
                    Source = this,
                    Mode = BindingMode.TwoWay
                };
                cb.SetBinding(CheckBox.IsCheckedProperty, b);
            }
        }
        public STLinkCommand(string command, List<string> expectedResponses, string parameter = "", bool isEnabled = true)
        {
            Command = command;
            Parameter = parameter;
            ExpectedResponses = expectedResponses;
            _isEnabled = isEnabled;
        }

        public string GetCommand() 
        {
            // The result always ends with a space: "go" gives "go ", and with parameter "5" it
            // gives "go 5 ".
            return Parameter == "" ? Command +" " : Command + " " + Parameter+" ";
        }

        public bool Enabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged("Enabled");
            }
        }

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;

            handler?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Returns -1 when the data holds "Error", 1 once the last expected reply has matched, and
        /// 0 otherwise. Replies must arrive in order, and each call advances at most one step. With
        /// expected ["A","B"], "xA" returns 0, an unrelated chunk keeps the position, and then "B"
        /// returns 1 and resets. An empty list returns 1 for any data without an error.
        /// </summary>
        public int EvaluateResponse(string data)
        {
            if (data.Contains("Error"))
            {
                // Reset so a later run matches from the first reply again.
                _lastResponseReceived = 0;
                return -1;
            }
            if (ExpectedResponses.Count() <= 0) return 1;

            if (data.Contains(ExpectedResponses[_lastResponseReceived]))
            {
                if(_lastResponseReceived == ExpectedResponses.Count() - 1)
                {
                    _lastResponseReceived = 0;
                    return 1;
                }
                _lastResponseReceived++;
            }

            return 0;
        }
    }
}
