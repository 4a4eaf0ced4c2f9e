using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace aldaRio
{
    /// <summary>
    /// A TextBox that takes numbers only: digits, a decimal point and a leading minus, typed or
    /// pasted.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        private static readonly Regex Number = new Regex(@"^-?[0-9]*\.?[0-9]*$");

        public NumericTextBox()
        {
            DataObject.AddPastingHandler(this, OnPaste);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !Number.IsMatch(Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, e.Text));
            base.OnPreviewTextInput(e);
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!(e.DataObject.GetData(typeof(string)) is string text) || !Number.IsMatch(text))
            {
                e.CancelCommand();
            }
        }
    }
}
