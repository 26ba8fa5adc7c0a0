using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// Interaction logic for WaferMapViewer.xaml
    /// </summary>
    public partial class WaferMapViewer : UserControl, IDisposable
    {
        /// <summary>
        /// Dependency property for the bin font size
        /// </summary>
        public static DependencyProperty BinFontSizeProperty = DependencyProperty.Register("BinFontSize", typeof(double), typeof(WaferMapViewer), new PropertyMetadata(9.5));
        /// <summary>
        /// The font size for the bins
        /// </summary>
        public double BinFontSize
        {
            get
            {
                return (double)GetValue(BinFontSizeProperty);
            }
            set
            {
                SetValue(BinFontSizeProperty, value);
            }
        }
        /// <summary>
        /// Dependency property for the map
        /// </summary>
        public static DependencyProperty MapProperty = DependencyProperty.Register("Map", typeof(string), typeof(WaferMapViewer), new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as WaferMapViewer).UpdateMap()));
        /// <summary>
        /// The actual map
        /// </summary>
        public string Map
        {
            get
            {
                return (string)GetValue(MapProperty);
            }
            set
            {
                SetValue(MapProperty, value);
            }
        }
        /// <summary>
        /// The dependency property for the row count
        /// </summary>
        public static DependencyProperty RowCountProperty = DependencyProperty.Register("RowCount", typeof(int), typeof(WaferMapViewer), new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as WaferMapViewer).UpdateMap()));
        /// <summary>
        /// The number of rows
        /// </summary>
        public int RowCount
        {
            get
            {
                return (int)GetValue(RowCountProperty);
            }
            set
            {
                SetValue(RowCountProperty, value);
            }
        }
        /// <summary>
        /// The dependency property for the column count
        /// </summary>
        public static DependencyProperty ColumnCountProperty = DependencyProperty.Register("ColumnCount", typeof(int), typeof(WaferMapViewer), new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as WaferMapViewer).UpdateMap()));
        /// <summary>
        /// The number of columns
        /// </summary>
        public int ColumnCount
        {
            get
            {
                return (int)GetValue(ColumnCountProperty);
            }
            set
            {
                SetValue(ColumnCountProperty, value);
            }
        }
        /// <summary>
        /// The dependency property for the praxi
        /// </summary>
        public static DependencyProperty PraxiProperty = DependencyProperty.Register("Praxi", typeof(int), typeof(WaferMapViewer), new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as WaferMapViewer).UpdateMap()));
        /// <summary>
        /// The praxi of the map
        /// </summary>
        public int Praxi
        {
            get
            {
                return (int)GetValue(PraxiProperty);
            }
            set
            {
                SetValue(PraxiProperty, value);
            }
        }
        /// <summary>
        /// The dependency property for the nulbin
        /// </summary>
        public static DependencyProperty NulBinProperty = DependencyProperty.Register("NulBin", typeof(char), typeof(WaferMapViewer), new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as WaferMapViewer).UpdateMap()));
        /// <summary>
        /// The bin that represents an empty posistion
        /// </summary>
        public char NulBin
        {
            get
            {
                return (char)GetValue(NulBinProperty);
            }
            set
            {
                SetValue(NulBinProperty, value);
            }
        }
        /// <summary>
        /// THe dependency property for the pick bins
        /// </summary>
        public static DependencyProperty PickBinsProperty = DependencyProperty.Register("PickBins", typeof(string), typeof(WaferMapViewer), new PropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) => { (d as WaferMapViewer).UpdatePickBins(); (d as WaferMapViewer).UpdateMap(); }));
        /// <summary>
        /// The bins that are barren wafers
        /// Format: 'A=#FFFF00FF,B=#FF000000'
        /// </summary>
        public string PickBins
        {
            get
            {
                return (string)GetValue(PickBinsProperty);
            }
            set
            {
                SetValue(PickBinsProperty, value);
            }
        }
        /// <summary>
        /// The dependency property for the indexed color collection. this property is inited in the constructor
        /// </summary>
        public static DependencyProperty BinColorsProperty = DependencyProperty.Register("BinColors", typeof(BinColorIndexer), typeof(WaferMapViewer));
        /// <summary>
        /// A collection of the bins by configuring them as an indexed collection you can do 'value = BinColors['A']'
        /// </summary>
        public BinColorIndexer BinColors
        {
            get
            {
                return (BinColorIndexer)GetValue(BinColorsProperty);
            }
            set
            {
                SetValue(BinColorsProperty, value);
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public WaferMapViewer()
        {
            BinColors = new BinColorIndexer(); //We have to create its instance to ensure unique instance on each instance of wafer map (otherwise all wafer maps share the same indexed collection).
            InitializeComponent();
            // The bin font-size binding built in UpdateMap finds BinFontSize through MapContent's
            // inherited DataContext, so it relies on this assignment.
            LayoutRoot.DataContext = this; //We need to set the datacontext for binding in xaml, with the code behind approach we stipulate onwards.
        }
        /// <summary>
        /// We should UpDate the Map
        /// </summary>
        private void UpdateMap()
        {
            // Map, RowCount, ColumnCount, Praxi and NulBin each rebuild the grid when they change.
            // A blank Map leaves whatever grid was drawn before.
            if (string.IsNullOrWhiteSpace(Map))
            {
                //Nothing to do?
            }
            else
            {
                // Clearing happens before the size check. While the map, row count and column
                // count are set one after another, the grid stays empty until all three agree.
                MapContent.Children.Clear(); //Remove all UI Elements to reset in the GridView
                MapContent.RowDefinitions.Clear(); //Remove all Row definitions - May not be the best way of doing this, but to cover our bases we do.
                MapContent.ColumnDefinitions.Clear(); //Remove all Column definitions - May not be the best way of doing this, but to cover our bases we do.
                // Zero rows or columns never match a non-blank map, so nothing is drawn. This
                // check also keeps every index MapWrapper reads inside the string.
                if (Map.Length != RowCount * ColumnCount) //If the supplied map does not match the supplied paramaters do nothing.
                {
                    return; //Nothing to do
                }
                // Positions sit at grid column x+1 and row y+1, between an Auto starter and an
                // Auto ending row and column. For 3 columns and 2 rows the grid gets 5 columns and
                // 4 rows.
                MapContent.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto }); //Add our starter column - Helps with allignment
                MapContent.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); //Add our starter row - Helps with alignment
                // MapWrapper receives the viewer's own BinColors, so every position with the same
                // bin shares one BinColor object.
                MapWrapper mw = new MapWrapper(Map, ColumnCount, RowCount, Praxi, NulBin, BinColors); //Create an instance of our MapWrapper - Used to do the transformation between CarrierMap and Map
                for (int y = 0; y < RowCount; y++) //Go through the amount of rows
                {
                    MapContent.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); //Add a row definition and set the height to auto
                    for (int x = 0; x < ColumnCount; x++) //Go through the amount of columns
                    {
                        if (y == 0) //We only need to add the columns while going through the first row
                        {
                            MapContent.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });//Add a column definition and set the width to auto
                        }

                        //We create an object and not an TextBlock since we can conditionally set the border thickness (We only want 1 border on alt. postitions)
                        Border b = new Border();
                        b.SetValue(Grid.ColumnProperty, x + 1); //We don't need to check column since it will sort itself out using the auto widths and we have a startercolumn
                        b.SetValue(Grid.RowProperty, y + 1); //Set the row position to y position +1 due to the start row we specified. This is done since a grid starts at 0, 0 and we dont want to look at the top left hand corner
                        b.DataContext = mw.MapContentArray[x, y]; //We set the datacontext of our TextBlock to the position data since it contains most of the data we need (It missing the numbers and borders everything else is set here)
                        b.SetValue(Grid.ColumnProperty, x + 1); //We don't need to check column since it will sort itself out using the auto widths and we have a startercolumn
                        b.SetValue(Grid.RowProperty, y + 1); //Set the row position to y position +1 due to the start row we specified. This is done since a grid starts at 0, 0 and we dont want to look at the top left hand corner
                        b.SetBinding(Border.BorderThicknessProperty, "Borders"); //Bind the borders to the property exposed in map position data.
                        b.BorderBrush = Brushes.Black;
                        //Set the border color to black (which will be visible if border thickness isn't null
                        if (!mw.MapContentArray[x, y].IsEmpty) //If the position isn't empty add the text and background
                        {
                            //We create a TextBlock instead of a normal label since we can center the text
                            TextBlock t = new TextBlock();
                            // Only occupied positions get text and a background. Empty ones stay
                            // transparent.
                            t.DataContext = mw.MapContentArray[x, y]; //We set the datacontext of our TextBlock to the position data since it contains most of the data we need (It missing the numbers and borders everything else is set here)
                            t.SetBinding(TextBlock.TextProperty, "DisplayValue"); //Bind the display values so we can update everything when it changes
                            t.TextAlignment = TextAlignment.Center; //Center our text

                            //We dynamically bind the font size by using the element name of the map content.
                            t.SetBinding(Control.FontSizeProperty, new Binding("DataContext.BinFontSize") { ElementName = MapContent.Name }); //Bind the bin font size - Lastly we need to bind the font size however we no longer have the DP from the parent map. We use the above stuff instead to dynamically link them.
                            t.Margin = new Thickness(4, 0, 4, 0);//Give a little extra screenspace for our text.
                            // BinColor is the shared entry for this bin. A later PickBins change
                            // therefore recolours every cell with that bin through BackColor
                            // notifications.
                            b.SetBinding(Border.BackgroundProperty, "BinColor.BackColor"); //Bind the background (This uses both what we supplied to picks and what we stipulated at the end of Mapposition data.)
                            b.Child = t; //Assign our label as to be a child of our rectangle
                        }
                        // Empty positions are added too, because their Borders draw the right and
                        // bottom edges of occupied neighbours.
                        MapContent.Children.Add(b); //Add the rectangle as the UI element at the designated spot
                    }
                }
                MapContent.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto }); //Add the ending column to help with alignment
                MapContent.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto }); //Add the ending row to help with alignment
            }
        }
        /// <summary>
        /// Updates PickBins binding property
        /// </summary>
        private void UpdatePickBins()
        {
            // A blank value changes nothing. Colours assigned earlier are kept, and a bin dropped
            // from the string keeps its last colour.
            if (string.IsNullOrWhiteSpace(PickBins)) //No bins supplied
            {
                return;
            }
            string[] allBins = PickBins.Split(','); //spliit by bins
            foreach (string s in allBins) //Foreach subbine
            {
                if (!string.IsNullOrWhiteSpace(s)) //If null do no do anything
                {
                    // A count of 2 splits at the first '=' only. Empty pieces are removed, so "A="
                    // or "=#FF000000" leaves a single piece and is skipped below.
                    string[] bin = s.Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries); //Split by the designated name and color
                    if (bin.Length > 1 && bin[0].Length > 0) //If there are more than 1 strings and at least the length of the first is injected continue
                    {
                        // Only the first character of the name is used, so "AB=#FF00FF00" colours
                        // bin A. The indexer creates the entry if the bin is new.
                        BinColors[bin[0][0]].BackColor = new SolidColorBrush(ColorFromString(bin[1])); //Do the assignment
                    }
                }
            }
        }
        /// <summary>
        /// Converts a string to a color
        /// </summary>
        /// <param name="color">A hexadecimal color in the format '#AARRGGBB': alpha, red, green and blue</param>
        /// <returns>Color</returns>
        private static Color ColorFromString(string color) //Converts string to a color
        {
            // Characters 1 to 8 are read as alpha, red, green and blue. The first character is
            // skipped without a check, and anything after the ninth is ignored. For example,
            // "#80FF0000" gives A=128, R=255, G=0, B=0. A shorter string throws
            // ArgumentOutOfRangeException and a non-hex pair throws FormatException, both out of
            // the PickBins setter.
            return Color.FromArgb(
                Convert.ToByte(color.Substring(1, 2), 16),
                Convert.ToByte(color.Substring(3, 2), 16),
                Convert.ToByte(color.Substring(5, 2), 16),
                Convert.ToByte(color.Substring(7, 2), 16)
                );
        }

        /// <summary>
        /// Disposes the class
        /// </summary>
        public void Dispose()
        {
            // Clearing LayoutRoot's DataContext detaches the bin font-size bindings that resolve
            // through it. Any exception here is swallowed, so Dispose never throws.
            try
            {
                DataContext = null;
                LayoutRoot.DataContext = null;
            }
            catch
            {
            }
        }
    }
}
