using System;
using System.Windows;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// This class Represents the InputBox window, it inherits Window
    /// </summary>
    public partial class InputBox : Window, IDisposable
    {
        /// <summary>
        /// The dependency property which contains the prompt which is shown to the user
        /// </summary>
        public static DependencyProperty PromptProperty = DependencyProperty.Register("Prompt", typeof(string), typeof(InputBox));
        /// <summary>
        /// The prompt which is shown to the user
        /// </summary>
        public string Prompt
        {
            get
            {
                return (string)GetValue(PromptProperty);
            }
            set
            {
                SetValue(PromptProperty, value);
            }
        }
        /// <summary>
        /// The dependency property which contains the value to show to the user and return from the method
        /// </summary>
        public static DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(InputBox));
        /// <summary>
        /// The value shown to the user and returned when the user confirms
        /// </summary>
        public string Value
        {
            get
            {
                return (string)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }
        /// <summary>
        /// Constructor, sets the default datacontext to itsself (gets overwritten on late bindings)
        /// </summary>
        public InputBox()
        {
            InitializeComponent();
            // The Prompt and Value bindings resolve through LayoutRoot, leaving the window's own
            // DataContext unused.
            LayoutRoot.DataContext = this;
        }
        /// <summary>
        /// The function which is triggered when the OK button is clicked
        /// </summary>
        /// <param name="sender">The object sending the InputBox</param>
        /// <param name="e">Event Argument</param>
        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            // OK is also the default button (Enter) and Cancel the cancel button (Escape). Setting
            // DialogResult is only valid for a window shown with ShowDialog, as Show does.
            DialogResult = true;
            Close();
        }
        /// <summary>
        /// The function which is triggered when the Cancel button is clicked
        /// </summary>
        /// <param name="sender">The object sending the InputBox</param>
        /// <param name="e">Event Argument</param>
        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// Shows the inputbox to the user, sets the value
        /// </summary>
        /// <param name="prompt">The text shown to the user by the textbox</param>
        /// <param name="value">The value to set as default in the tbValue</param>
        /// <param name="owner">The window raising the event</param>
        /// <returns>A nullable boolean depending on which button the user clicked (True= Ok, False= Cancel, Null= Closed by Xbutton)</returns>
        public static bool? Show(string prompt, ref string value, Window owner = null)
        {
            InputBox ib = new InputBox();
            ib.Prompt = prompt;
            ib.Value = value;
            // Owner may be null. CenterOwner needs an owner, hence the choice below.
            ib.Owner = owner;
            //Set the window location
            if (owner != null)
            {
                ib.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                ib.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // ShowDialog blocks until the window closes. Value updates on every keystroke, so it
            // already holds the typed text when OK is clicked.
            bool? returnValue = ib.ShowDialog();

            // The ref argument changes only on OK. For any other result it keeps the caller's
            // value.
            if (returnValue ?? false) //Return the updated value
            {
                value = ib.Value;
                return true;
            }
            return returnValue;
        }
        /// <summary>
        /// Triggered when the window is loaded and sets focus to the textbox
        /// </summary>
        /// <param name="sender">Object sending this</param>
        /// <param name="e">Eventargs</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing means focus is set only on the first load.
            Loaded -= Window_Loaded;
            tbValue.Focus();
        }
        /// <summary>
        /// Disposes the class
        /// </summary>
        public void Dispose()
        {
            // Any exception is swallowed, so Dispose never throws.
            try
            {
                DataContext = null;
                LayoutRoot.DataContext = null;
            }
            catch { }
        }
    }
}
