using System;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Xml;
using System.ComponentModel;
using Torvonix.Utilities;

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    public class StringOrXmlTypeEditor : UITypeEditor
    {
        public StringOrXmlTypeEditor()
            : base()
        { }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;

        }
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            string text;
            // The isScalar flag is passed as the editor's "scalar" ref. It starts true for strings,
            // so they open as plain text, and false for XmlNode, so nodes open in the XML editor.
            bool isScalar = true;

            if (value is string)
                text = (string)value;
            else if (value is XmlNode)
            {
                XmlNode node = value as System.Xml.XmlNode;
                // The node is pretty-printed with tab indentation; the dialog turns the tabs into
                // spaces.
                text = Torvonix.Utilities.Utilities.GetFormatedXml(node, true, "\t");
                isScalar = false;
            }
            else if (value == null)
                text = "";
            else
                return value;

            string caption = string.Format("{0} Editor", context.PropertyDescriptor.DisplayName);
            string title = string.Format("Enter {0}:", context.PropertyDescriptor.DisplayName);

            if (XmlEditorWindow.Show(null, caption, title, false, ref text, ref isScalar, true) == DialogResult.OK)
            {
                if (!isScalar)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // When the user chose XML, LoadXml throws XmlException on malformed or empty
                    // text; the text is then kept as the plain string it is.
                    try
                    {
                        xmlDoc.LoadXml(text);
                        value = xmlDoc.DocumentElement;
                    }
                    catch (XmlException)
                    {
                        value = text;
                    }
                }
                else
                    value = text;
            }

            return value;
        }

    }
}
