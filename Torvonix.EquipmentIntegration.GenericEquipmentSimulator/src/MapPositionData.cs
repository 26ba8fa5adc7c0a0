using System.ComponentModel;
using System.Windows;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// The position of a single mapping wafer
    /// </summary>
    public class MapPositionData : INotifyPropertyChanged
    {
        /// <summary>
        /// The private map
        /// </summary>
        private MapPositionData[,] _Map;
        /// <summary>
        /// The private row count
        /// </summary>
        private int _RowCount;
        /// <summary>
        /// The private column count
        /// </summary>
        private int _ColumnCount;
        /// <summary>
        /// The bin value that shold be displayed to screen
        /// </summary>
        private char _DisplayValue;
        /// <summary>
        /// The bin value that shold be displayed to screen
        /// </summary>
        public char DisplayValue
        {
            get
            {
                return _DisplayValue;
            }
            set
            {
                // IsEmpty and BinColor derive from DisplayValue, so they are raised here too.
                // Borders is not.
                if (_DisplayValue != value) //We dont want to recalculate if it is the same
                {
                    _DisplayValue = value;
                    RaisePropertyChanged("DisplayValue");
                    RaisePropertyChanged("IsEmpty");
                    RaisePropertyChanged("BinColor");
                }
            }
        }
        /// <summary>
        /// The character that is empty
        /// </summary>
        public char NulBin { get; set; }
        /// <summary>
        /// Returns true if the position is empty
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return DisplayValue == NulBin;
            }
        }
        /// <summary>
        /// The borders that should be rendered for the position
        /// </summary>
        /// 
        private Thickness _Borders;
        private bool _BordersCalculated = false;
        public Thickness Borders
        {
            get
            {
                // Borders are computed on first read and cached, so later DisplayValue or NulBin
                // changes leave them as they were. Neighbours must exist, so read this only after
                // the whole array is filled.
                if (!_BordersCalculated) //We dont want to calculate the situation more than once
                {
                    // The Thickness order is left, top, right, bottom. An occupied position draws
                    // its left and top edges, plus its right or bottom edge only at the last
                    // column or row. An empty position draws its left or top edge only when that
                    // neighbour is occupied, so each edge of the occupied area is drawn once. With
                    // 2 columns, 1 row and "A." (NulBin '.'), A gets 1,1,0,1 and the empty cell
                    // gets 1,0,0,0, which supplies A's right edge.
                    _Borders = new Thickness(
                        IsEmpty ? X > 0 ? _Map[X - 1, Y].IsEmpty ? 0 : 1 : 0 : 1, //For each border check if the map is empty or not - Basically this is checking the first loop below each empty position and if the position itself is empty set the correct number
                        IsEmpty ? Y > 0 ? _Map[X, Y - 1].IsEmpty ? 0 : 1 : 0 : 1,
                        X == _ColumnCount - 1 && !IsEmpty ? 1 : 0, //Check if X is at the end of the row (If the map is centure for example) And if it is create a border for it, But only if the position isn't empty. 0: no border 1: Bordered
                        Y == _RowCount - 1 && !IsEmpty ? 1 : 0
                        );
                    _BordersCalculated = true; //so we dothe calculation just once
                }
                return _Borders; //and instantly return from cach.
            }
        }
        /// <summary>
        /// The backgound color which is used for displaying the bin as a background color
        /// </summary>
        public BinColor BinColor
        {
            get
            {
                // This is looked up on every read. An unseen bin gets a new white entry from the
                // indexer.
                return _BinColors[DisplayValue];
            }
        }
        /// <summary>
        /// The property changed event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = null;
        /// <summary>
        /// The X depicting the column
        /// </summary>
        private int _X;
        /// <summary>
        /// The X depicting the column
        /// </summary>
        public int X
        {
            get
            {
                return _X;
            }
            set
            {
                if (_X != value)
                {
                    _X = value;
                    RaisePropertyChanged("X");
                }
            }
        }
        /// <summary>
        ///  The Y depicting the row
        /// </summary>
        private int _Y;
        /// <summary>
        ///  The Y depicting the row
        /// </summary>
        public int Y
        {
            get
            {
                return _Y;
            }
            set
            {
                if (_Y != value)
                {
                    _Y = value;
                    RaisePropertyChanged("Y");
                }
            }
        }
        /// <summary>
        /// The bincolorindexer
        /// </summary>
        private BinColorIndexer _BinColors = null;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="x">X - The column</param>
        /// <param name="y">Y - The row</param>
        public MapPositionData(int x, int y, int colcount, int rowcount, BinColorIndexer binColors, MapPositionData[,] map)
        {
            _BinColors = binColors;
            _Map = map;
            _ColumnCount = colcount;
            _RowCount = rowcount;
            // X and Y are set after the fields. No handler exists yet, so these raise nothing.
            X = x;
            Y = y;
        }
        /// <summary>
        /// Raises the propertychanged event
        /// </summary>
        /// <param name="propertyName">The name of the property that has changed</param>
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                // Handler exceptions are swallowed and never reach the property setter.
                try
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
                catch { }
            }
        }
    }
}
