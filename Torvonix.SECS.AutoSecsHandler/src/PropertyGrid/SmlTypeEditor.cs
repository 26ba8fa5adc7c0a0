/*
 * A modal property-grid editor that opens XmlEditorWindow in SML mode for string or
 * StringCollectionWithEvents values. A collection is joined with newlines for editing and split on
 * newlines after OK. A string comes back as edited, and Cancel returns the original value.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Windows.Forms;
using System.ComponentModel;
using Torvonix.Utilities;

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    public class SmlTypeEditor : UITypeEditor
    {
        public SmlTypeEditor()
            : base()
        { }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;

        }
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            string text;

            // Any other non-null value, or null on a property of another type, is returned
            // untouched without opening the dialog.
            if (value is StringCollectionWithEvents)
                text = string.Join("\n", value as StringCollectionWithEvents);
            else if (value is string)
                text = (string)value;
            else if (value == null && (context.PropertyDescriptor.PropertyType == typeof(string) || context.PropertyDescriptor.PropertyType == typeof(StringCollectionWithEvents)))
                text = "";
            else
                return value;

            string caption = string.Format("{0} Editor", context.PropertyDescriptor.DisplayName);
            string title = string.Format("Enter {0}:", context.PropertyDescriptor.DisplayName);

            // Passing true selects SML. In Show this also forces markup mode and hides the XML
            // check box, so the text always comes from the markup editor.
            if (XmlEditorWindow.Show(null, caption, title, true, ref text) == DialogResult.OK)
            {
                if (value is StringCollectionWithEvents || (value == null && context.PropertyDescriptor.PropertyType == typeof(StringCollectionWithEvents)))
                {
                    StringCollectionWithEvents strCol = value as StringCollectionWithEvents;
                    // A null collection property gets a new instance; an existing one is cleared
                    // and refilled in place and returned. Example: "a\nb" becomes two entries, and
                    // empty text becomes one empty entry.
                    if (strCol == null) strCol = new StringCollectionWithEvents();
                    strCol.Clear();
                    strCol.AddRange(text.Split(new string[] { "\n" }, StringSplitOptions.None));
                    value = strCol;
                }
                else
                    value = text;
            }

            return value;
        }

    }
}
