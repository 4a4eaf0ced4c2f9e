/*
 * Code-behind for a window with its own title bar. The title bar buttons and dragging change the
 * window state, and each state change adjusts a grid margin inside the window template. The
 * maximize glyph is swapped to match the state. However the window is closed, the close command of
 * the MainPage shown in the frame runs first, if it can execute.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalleZa;

namespace aldaRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            LoggerService.LogMessage(Microsoft.Extensions.Logging.LogLevel.Information, "Software initializd");
            // Subscribed in code so Window_Closing runs on every close, not only one started by
            // the custom close button.
            this.Closing += new System.ComponentModel.CancelEventHandler(MainWindow_Closing);
            this.StateChanged += new EventHandler(MainWindow_StateChanged);
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Window_Closing();
        }

        private void Window_Closing()
        {
            MainPage? mainPage = MainFrame.Content as MainPage;
            var command = mainPage?.GetCloseCommand();
            // The null check short-circuits, so CanExecute is only asked when a MainPage is
            // showing; other frame content closes with no extra step.
            if (mainPage != null && command.CanExecute(null))
            {
                mainPage.GetCloseCommand().Execute(null);
            }
        }

        /// <summary>
        /// Window_Closing runs from the Closing event that Close raises.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // The glyph element belongs to the window template, so it is looked up by name there
            // rather than reached as a field.
            TextBlock MaximizeButtonText = (TextBlock)MasterWindow.Template.FindName("MaximizeButtonText", MasterWindow);
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
                MaximizeButtonText.Text = "\uE922";
            }
            else
            {
                this.WindowState = WindowState.Maximized;
                MaximizeButtonText.Text = "\uE923";
            }
        }

        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock MaximizeButtonText = (TextBlock)MasterWindow.Template.FindName("MaximizeButtonText", MasterWindow);
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    this.WindowState = WindowState.Normal;
                    MaximizeButtonText.Text = "\uE922";

                    // Dragging a maximized window first restores it and moves it so the cursor
                    // sits at mid-width and 15 pixels below the top edge, keeping the bar under
                    // the pointer.
                    var relativeToWindowPointBeforeResize = e.GetPosition(this);
                    this.Left = relativeToWindowPointBeforeResize.X - this.ActualWidth/2;
                    this.Top = relativeToWindowPointBeforeResize.Y - 15;

                }

                // DragMove returns once the button is released, so the check below sees the state
                // after the drag, including a maximize done by the drag itself.
                this.DragMove();
            }
            if (this.WindowState == WindowState.Maximized)
            {
                MaximizeButtonText.Text = "\uE923";
            }
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            Grid ParentGrid = (Grid)MasterWindow.Template.FindName("ParentGrid", MasterWindow);
            if (this.WindowState == WindowState.Maximized)
            {
                // Maximized gets a 7-pixel margin on the template's grid; normal and minimized
                // both get none.
                ParentGrid.Margin = new Thickness(7);
            }
            else if (this.WindowState == WindowState.Normal)
            {
                ParentGrid.Margin = new Thickness(0);
            }
            else if (this.WindowState == WindowState.Minimized)
            {
                ParentGrid.Margin = new Thickness(0);
            }
        }
    }
}
