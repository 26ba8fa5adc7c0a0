using System;
using System.Windows.Forms;
using System.Xml;

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    /// <summary>
    /// Text control of the XML editor window. XML text is shown indented when AllowXmlFormatting
    /// is on; SML and text that is not XML are shown as they are.
    /// </summary>
    public class XmlEditor : RichTextBox
    {
        public bool AllowXmlFormatting { get; set; }

        public bool IsSML { get; set; }

        public XmlEditor()
        {
            AcceptsTab = true;
            DetectUrls = false;
        }

        public override string Text
        {
            get { return base.Text; }
            set
            {
                string text = value ?? "";
                if (AllowXmlFormatting && !IsSML && text.Trim().StartsWith("<"))
                {
                    try
                    {
                        XmlDocumentFragment fragment = new XmlDocument().CreateDocumentFragment();
                        fragment.InnerXml = text;
                        text = Torvonix.Utilities.Utilities.GetFormatedXml(fragment, true, "    ");
                    }
                    catch (XmlException)
                    {
                    }
                }
                base.Text = text;
            }
        }
    }
}
