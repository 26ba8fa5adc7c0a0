namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// A class to wrap and expand upon the map
    /// </summary>
    public class MapWrapper
    {
        /// <summary>
        /// The unparsed map
        /// </summary>
        public string Map { get; private set; }
        /// <summary>
        /// The orientation of the map
        /// </summary>
        public int Praxi { get; private set; }
        /// <summary>
        /// The character that should be treated as an empty place
        /// </summary>
        public char NulBin { get; private set; }
        /// <summary>
        /// The row count of the map (Y)
        /// </summary>
        public int RowCount { get; private set; }
        /// <summary>
        /// The number of columns (X)
        /// </summary>
        public int ColumnCount { get; private set; }
        /// <summary>
        /// The content arary of the map
        /// </summary>
        public MapPositionData[,] MapContentArray { get; private set; }
        /// <summary>
        /// The indexed map
        /// </summary>
        public MapContentIndexer MapContent
        {
            get
            {
                // Each read builds a new indexer. MapContent[col][row] returns
                // MapContentArray[col, row]. No range check happens until the row is indexed,
                // where an out-of-range value throws IndexOutOfRangeException.
                return new MapContentIndexer(this);
            }
        }
        /// <summary>
        /// A Second indexed class - Performs the real indexing
        /// </summary>
        public class MapContentRowIndexer
        {
            /// <summary>
            /// The referenced column
            /// </summary>
            private int _Column;
            /// <summary>
            /// The parent class that holds things
            /// </summary>
            private MapWrapper _Parent;
            /// <summary>
            /// The indexer
            /// </summary>
            /// <param name="row">The referenced row</param>
            /// <returns>The specific mappositiondata in question which holds a lot of stuff</returns>
            public MapPositionData this[int row]
            {
                get
                {
                    return _Parent.MapContentArray[_Column, row];
                }
            }
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="col">The column</param>
            /// <param name="parent">The Parent</param>
            internal MapContentRowIndexer(int col, MapWrapper parent)
            {
                _Column = col;
                _Parent = parent;
            }
        }
        /// <summary>
        /// The class which indexes the columns of the map
        /// </summary>
        public class MapContentIndexer
        {
            /// <summary>
            /// The reference to the parent (Inner classes have no clue about their outer world otherwise so we do it)
            /// </summary>
            private MapWrapper _Parent;
            /// <summary>
            /// The indexer 
            /// </summary>
            /// <param name="column">The referenced column</param>
            /// <returns>The second indexed stuff</returns>
            public MapContentRowIndexer this[int column]
            {
                get
                {
                    // The column is only stored here. It is checked when the row indexer reads the
                    // array.
                    return new MapContentRowIndexer(column, _Parent);
                }
            }
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="parent">The parent class</param>
            internal MapContentIndexer(MapWrapper parent)
            {
                _Parent = parent;
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="map">An array of bins - Must be praxin corrected (Due to optimization reasons this job is delegated away)</param>
        /// <param name="columnCount">The number of columns (X) </param>
        /// <param name="rowCount">The number of rows (Y)</param>
        /// <param name="praxi">The orientation used to read the map</param>
        /// <param name="nulBin">The bin which should be perceived as empty</param>
        /// <param name="binColors">The colors of the bins</param>
        public MapWrapper(string map, int columnCount, int rowCount, int praxi, char nulBin, BinColorIndexer binColors)
        {
            // Precondition: map.Length equals rowCount * columnCount. Otherwise a praxi from 0 to
            // 7 can index past the string and throw. WaferMapViewer checks this before
            // constructing.
            Map = map;
            RowCount = rowCount; //Save the Y
            ColumnCount = columnCount; //Save the X
            NulBin = nulBin; //Save the nulbin value
            Praxi = praxi; //Praxi for reconverting from carriermap row/column to map row/column
            // The array is indexed [column, row], with the column first.
            MapContentArray = new MapPositionData[columnCount, rowCount]; //Create the MapContentArrray in the required size
            // Each position gets a reference to this array, which is only partly filled while
            // these loops run. Neighbours become reachable for Borders once the constructor
            // finishes.
            for (int row = 0; row < rowCount; row++) //Loop through each row
            {
                for (int col = 0; col < columnCount; col++) //loop through each column
                {
                    //This method gets the value that should be displayed - Since it is in the loop we do the magicatation that we normally do with the praxis outsside of the row/column values
                    char displayValue = GetDisplayValue(col, row);
                    //Create the p0sition
                    MapContentArray[col, row] = new MapPositionData(col, row, columnCount, rowCount, binColors, MapContentArray) { DisplayValue = displayValue, NulBin = NulBin };
                }
            }
        }
        /// <summary>
        /// Gets the display value at a given position
        /// </summary>
        /// <param name="x">The X axis value</param>
        /// <param name="y">The Y axis value</param>
        /// <returns>The value that should be displayed for a given posistion on map</returns>
        private char GetDisplayValue(int x, int y)
        {
            //Check the orientation and return the correct value
            switch (Praxi)
            {
                // Praxi 0 to 3 read the string row by row with stride ColumnCount. Praxi 1 mirrors
                // columns, 2 mirrors rows and 3 does both. With 3 columns, 2 rows and "abcdef",
                // praxi 0 shows rows "abc" and "def", and praxi 1 shows "cba" and "fed".
                case 0:
                    return Map[x + (y * ColumnCount)];
                case 1:
                    return Map[(ColumnCount - x - 1) + (y * ColumnCount)];
                case 2:
                    return Map[x + ((RowCount - y - 1) * ColumnCount)];
                case 3:
                    return Map[(ColumnCount - x - 1) + ((RowCount - y - 1) * ColumnCount)];
                // Praxi 4 to 7 read the string column by column with stride RowCount, using the
                // same mirrors. With the example above, praxi 4 shows rows "ace" and "bdf".
                case 4:
                    return Map[y + (x * RowCount)];
                case 5:
                    return Map[(RowCount - y - 1) + (x * RowCount)];
                case 6:
                    return Map[y + ((ColumnCount - x - 1) * RowCount)];
                case 7:
                    return Map[(RowCount - y - 1) + ((ColumnCount - x - 1) * RowCount)];
                // Any other praxi yields NulBin, so every position is empty and no text or
                // background is drawn.
                default:
                    return NulBin;
            }
        }
    }
}
