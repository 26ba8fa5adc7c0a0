using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    /// <summary>
    /// Asks for the values of a handler's parameters: a row per parameter, free text or a choice
    /// among its "Type Values". OK writes the values back into each parameter's Data.
    /// </summary>
    public class ParametersInputBox : Form
    {
        public Dictionary<string, ExecutionParameter> Parameters { get; set; }

        private TableLayoutPanel tlpParameters;
        private Dictionary<string, Control> _Editors = new Dictionary<string, Control>();

        public ParametersInputBox()
        {
            Text = "Parameters";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(400, 120);

            tlpParameters = new TableLayoutPanel();
            tlpParameters.Dock = DockStyle.Fill;
            tlpParameters.ColumnCount = 2;
            tlpParameters.AutoScroll = true;
            tlpParameters.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpParameters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            FlowLayoutPanel pnButtons = new FlowLayoutPanel();
            pnButtons.Dock = DockStyle.Bottom;
            pnButtons.FlowDirection = FlowDirection.RightToLeft;
            pnButtons.Height = 34;
            Button btCancel = new Button();
            btCancel.Name = "btCancel";
            btCancel.Text = "Cancel";
            btCancel.DialogResult = DialogResult.Cancel;
            Button btOK = new Button();
            btOK.Name = "btOK";
            btOK.Text = "OK";
            btOK.DialogResult = DialogResult.OK;
            btOK.Click += new EventHandler(btOK_Click);
            pnButtons.Controls.Add(btCancel);
            pnButtons.Controls.Add(btOK);

            Controls.Add(tlpParameters);
            Controls.Add(pnButtons);
            AcceptButton = btOK;
            CancelButton = btCancel;
        }

        protected override void OnLoad(EventArgs e)
        {
            if (Parameters != null)
            {
                foreach (KeyValuePair<string, ExecutionParameter> parameter in Parameters)
                {
                    Control editor;
                    if (parameter.Value.Type == PropertyTypeEnum.ValueList)
                    {
                        ComboBox cb = new ComboBox();
                        cb.DropDownStyle = ComboBoxStyle.DropDownList;
                        // A null Options gives a single empty choice. Each comma-separated option
                        // is trimmed, so "a, b" gives "a" and "b".
                        cb.Items.AddRange((parameter.Value.Options ?? "").Split(',').Select(o => o.Trim()).ToArray());
                        // A Data value that is not among the choices leaves no selection, and OK
                        // then writes an empty string back.
                        cb.SelectedItem = parameter.Value.Data;
                        editor = cb;
                    }
                    else
                    {
                        editor = new TextBox();
                        editor.Text = parameter.Value.Data;
                    }
                    editor.Name = parameter.Key;
                    editor.Dock = DockStyle.Fill;
                    Label label = new Label();
                    label.Text = parameter.Key;
                    label.AutoSize = true;
                    label.Anchor = AnchorStyles.Left;
                    tlpParameters.Controls.Add(label);
                    tlpParameters.Controls.Add(editor);
                    // Editors are keyed like Parameters so btOK_Click can write each value back to
                    // the same entry.
                    _Editors[parameter.Key] = editor;
                }
                // Height is 50 plus 30 per row, capped at 600. For example, 3 parameters give 140.
                // Past 18 rows AutoScroll takes over.
                ClientSize = new Size(ClientSize.Width, Math.Min(600, 50 + 30 * Parameters.Count));
            }
            base.OnLoad(e);
        }

        /// <summary>
        /// This runs before the dialog closes with OK; Cancel leaves every Data untouched.
        /// Parameters must still hold the keys read in OnLoad.
        /// </summary>
        private void btOK_Click(object sender, EventArgs e)
        {
            foreach (KeyValuePair<string, Control> editor in _Editors)
            {
                Parameters[editor.Key].Data = editor.Value.Text;
            }
        }
    }
}
