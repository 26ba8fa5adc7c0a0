using System.ComponentModel;
using System.Windows.Media;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// A representation of a bincolor in the indexer
    /// </summary>
    public class BinColor : INotifyPropertyChanged
    {
        /// <summary>
        /// The color a specific bin has
        /// </summary>
        private Brush _Color = Brushes.White;
        /// <summary>
        /// The color a specific bin has
        /// </summary>
        public Brush BackColor
        {
            get
            {
                return _Color;
            }
            set
            {
                // Brush does not overload ==, so this is a reference comparison. Assigning a new
                // brush of the same colour still raises the event.
                if (_Color != value) //i only want to raise the event if it has changed
                {
                    _Color = value;
                    RaisePropertyChanged("BackColor");
                }
            }
        }
        /// <summary>
        /// The bin in question
        /// </summary>
        private char _Bin;
        /// <summary>
        /// The bin in question
        /// </summary>
        public char Bin
        {
            get
            {
                return _Bin;
            }
            private set
            {
                // Bin is only set by the constructor.
                if (_Bin != value) //i only want to raise the event if it has changed
                {
                    _Bin = value;
                    RaisePropertyChanged("Bin");
                }
            }
        }
        /// <summary>
        /// Event that happens when a property changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = null;
        /// <summary>
        /// Constructor which sets the bin; the color starts as white
        /// </summary>
        /// <param name="bin"></param>
        public BinColor(char bin)
        {
            // No handler can be attached yet, so the event raised here reaches no one.
            Bin = bin;
        }
        /// <summary>
        /// Raises the propertychanged event
        /// </summary>
        /// <param name="propName"></param>
        private void RaisePropertyChanged(string propName)
        {
            // Without subscribers, raising the event does nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}
