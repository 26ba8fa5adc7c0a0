/*
 * A modal dialog for editing XML, SML or plain text, opened by the property-grid type editors
 * through the static Show methods. An Is XML check box switches the text between a markup editor
 * and a plain text box. Tabs become four spaces when text goes in and comes out. The window's
 * position and size are kept in application settings, so each opening starts where the last one
 * ended.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    public partial class XmlEditorWindow : Form
    {
        /// <summary>
        /// Number of spaces that replace each tab, both when text is loaded and when it is
        /// returned.
        /// </summary>
        private const int TABLENGTH = 4;
        private static string TabSpace = new string(' ', TABLENGTH);
                
        /// <summary>
        /// Tells which control holds the current text. It starts equal to the designer's check box
        /// state and changes only in cbIsXml_CheckedChanged.
        /// </summary>
        public bool IsXmlValue
        { get; set; }

        /// <summary>
        /// Reads whichever editor is active, so the returned text follows the last check box state.
        /// </summary>
        public string Value
        {
            get
            {
                if (IsXmlValue)
                    return xmlLayoutEditor.Text;
                else
                    return tbTextEditor.Text;
            }
        }

        public XmlEditorWindow()
        {
            InitializeComponent();

            IsXmlValue = cbIsXml.Checked;

            //restore xml editor last position and size
            this.Left = Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Location.X;
            this.Top = Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Location.Y;
            // A saved width or height of zero falls back to 512 or 376.
            this.Width = Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size.Width == 0 ? 512 : Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size.Width;
            this.Height = Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size.Height == 0 ? 376 : Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size.Height;
        }

        /// <summary>
        /// For callers with no scalar choice: the value is treated as markup and the check box
        /// stays hidden, since allowNonXml defaults to false.
        /// </summary>
        public static DialogResult Show(Form owner, string caption, string title, bool isSML, ref string layout)
        {
            bool isScalar = false;
            return Show(owner, caption, title, isSML, ref layout, ref isScalar);
        }

        public static DialogResult Show(Form owner, string caption, string title, bool isSML, ref string layout, ref bool isScalarValue, bool allowNonXml = false)
        {
            // SML mode overrides the caller, forcing markup mode and hiding the choice. Example:
            // isSML true with isScalarValue true gives false here.
            isScalarValue = isScalarValue && !isSML;
            allowNonXml = allowNonXml && !isSML;

            XmlEditorWindow form = new XmlEditorWindow();
            
            //restore xml editor last position and size
            form.Left = Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Location.X;
            form.Top = Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Location.Y;
            form.Width = Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size.Width == 0 ? 512 : Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size.Width;
            form.Height = Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size.Height == 0 ? 376 : Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size.Height;

            form.xmlLayoutEditor.IsSML = isSML;
            form.xmlLayoutEditor.ReadOnly = false;
            // layout must not be null, as Replace is called on it.
            form.xmlLayoutEditor.Text = layout.Replace("\t", TabSpace);

            form.Text = caption;

            form.lblTitle.Text = title;

            // This runs after the text is loaded into the markup editor. When it unchecks the box,
            // cbIsXml_CheckedChanged moves that text into the plain text box before the dialog
            // opens.
            form.cbIsXml.Checked = !isScalarValue;
            form.cbIsXml.Visible = allowNonXml;

            if (form.ShowDialog(owner) == DialogResult.OK)
            {
                // The result is trimmed, so leading and trailing whitespace and blank lines are
                // dropped. isScalarValue then reports the final check box choice.
                layout = form.Value.Replace("\t", TabSpace).Trim();
                isScalarValue = !form.IsXmlValue;

                Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size = new Size(form.Width, form.Height);
                Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Location = new Point(form.Left, form.Top);
                Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.Save(); 
                // A form shown modally is not disposed when it closes.
                form.Dispose();
                return DialogResult.OK;
            }

            form.Dispose();
            return DialogResult.Cancel;
        }

        /// <summary>
        /// Sets the editor's text to null and back once the form is first shown, so the editor
        /// handles the same text again with the form visible.
        /// </summary>
        private void EquipmentLayoutEditor_Shown(object sender, EventArgs e)
        {
            string currentText = xmlLayoutEditor.Text;
            xmlLayoutEditor.Text = null;
            xmlLayoutEditor.Text = currentText;
        }

        private void cbIsXml_CheckedChanged(object sender, EventArgs e)
        {
            if (IsXmlValue != cbIsXml.Checked)
            {
                // The text is read before IsXmlValue flips, because Value chooses its source
                // control from that flag.
                string currentText = this.Value;
                IsXmlValue = cbIsXml.Checked;

                if (IsXmlValue)
                {
                    xmlLayoutEditor.Visible = true;
                    tbTextEditor.Visible = false;

                    // Going through null makes the markup editor take the text as a change, as in
                    // the Shown handler.
                    xmlLayoutEditor.Text = null;
                    xmlLayoutEditor.Text = currentText;
                }
                else
                {
                    tbTextEditor.Text = currentText;
                    tbTextEditor.Visible = true;
                    xmlLayoutEditor.Visible = false;
                }
            }
        }

        /// <summary>
        /// Runs on both OK and Cancel, so position and size are saved however the dialog closes.
        /// </summary>
        private void XmlEditorWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            //save xml editor last position and size
            Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Size = new Size(this.Width, this.Height);
            Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.XmlEditor_Location = new Point(this.Left, this.Top);
            Torvonix.SECS.AutoSecsHandler.Properties.Settings.Default.Save(); 
        }

    }
}
