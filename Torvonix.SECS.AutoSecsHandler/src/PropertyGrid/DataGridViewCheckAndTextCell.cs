/*
 * A check-box grid cell that also stores its own text, color and font. Its Enabled flag is kept as
 * the inverse of ReadOnly, so a disabled cell cannot be toggled, and a null cell value is
 * formatted as unchecked.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms.VisualStyles;

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    public class DataGridViewCheckAndTextCell : DataGridViewCheckBoxCell
    {
        private bool enabled;
        private String text;
        private Color color;
        private Font font;
        
        public Boolean Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                // The field and ReadOnly are set together here; changing ReadOnly directly
                // elsewhere does not update this field.
                enabled = value;
                this.ReadOnly = !enabled;
            }
        }
        public String Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
            }
        }
        public Color Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
            }
        }

        public Font Font
        {
            get
            {
                return font;
            }
            set
            {
                font = value;
            }
        }
        public DataGridViewCheckAndTextCell() : base()
        {
            // Goes through the property rather than the field, so a new cell also starts with
            // ReadOnly set to false.
            this.Enabled = true;
        }

        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            // A null value is shown as false (unchecked) instead of going to the base formatter.
            // Any other value is returned unchanged, without conversion.
            if (value == null)
                return false;

            return value;
        }
    }
}
