/*
 * A modal property-grid editor that opens XmlEditorWindow in XML mode for string or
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
    public class XmlTypeEditor : UITypeEditor
    {
        public XmlTypeEditor()
            : base()
        { }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }
        
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            string text;
            
            // Any other non-null value, or null on a property of another type, is returned without
            // showing the dialog.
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

            // The short Show overload with isSML false keeps markup mode and hides the XML check
            // box, so the text always comes from the markup editor.
            if (XmlEditorWindow.Show(null, caption, title, false, ref text) == DialogResult.OK)
            {
                if (value is StringCollectionWithEvents || (value == null && context.PropertyDescriptor.PropertyType == typeof(StringCollectionWithEvents)))
                {
                    StringCollectionWithEvents strCol = value as StringCollectionWithEvents;
                    // An existing collection is cleared and refilled in place; null gets a new
                    // one. Example: "x\ny\n" splits into "x", "y" and a trailing empty entry.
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
