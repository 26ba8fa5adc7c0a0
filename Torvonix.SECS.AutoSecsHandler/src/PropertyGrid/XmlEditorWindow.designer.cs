namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    partial class XmlEditorWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.bOK = new System.Windows.Forms.Button();
            this.bCancel = new System.Windows.Forms.Button();
            this.tbTextEditor = new System.Windows.Forms.TextBox();
            this.cbIsXml = new System.Windows.Forms.CheckBox();
            this.xmlLayoutEditor = new Torvonix.SECS.AutoSecsHandler.PropertyGrid.XmlEditor();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(12, 9);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(83, 13);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.Text = "Enter the Value:";
            // 
            // bOK
            // 
            this.bOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.bOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.bOK.Location = new System.Drawing.Point(336, 310);
            this.bOK.Name = "bOK";
            this.bOK.Size = new System.Drawing.Size(75, 23);
            this.bOK.TabIndex = 2;
            this.bOK.Text = "OK";
            this.bOK.UseVisualStyleBackColor = true;
            // 
            // bCancel
            // 
            this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bCancel.Location = new System.Drawing.Point(417, 310);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(75, 23);
            this.bCancel.TabIndex = 3;
            this.bCancel.Text = "Cancel";
            this.bCancel.UseVisualStyleBackColor = true;
            // 
            // tbTextEditor
            // 
            this.tbTextEditor.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbTextEditor.Location = new System.Drawing.Point(12, 26);
            this.tbTextEditor.Multiline = true;
            this.tbTextEditor.Name = "tbTextEditor";
            this.tbTextEditor.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbTextEditor.Size = new System.Drawing.Size(480, 278);
            this.tbTextEditor.TabIndex = 4;
            this.tbTextEditor.Visible = false;
            // 
            // cbIsXml
            // 
            this.cbIsXml.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbIsXml.AutoSize = true;
            this.cbIsXml.Checked = true;
            this.cbIsXml.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbIsXml.Location = new System.Drawing.Point(403, 8);
            this.cbIsXml.Name = "cbIsXml";
            this.cbIsXml.Size = new System.Drawing.Size(89, 17);
            this.cbIsXml.TabIndex = 5;
            this.cbIsXml.Text = "Is XML Value";
            this.cbIsXml.UseVisualStyleBackColor = true;
            this.cbIsXml.Visible = false;
            this.cbIsXml.CheckedChanged += new System.EventHandler(this.cbIsXml_CheckedChanged);
            // 
            // xmlLayoutEditor
            // 
            this.xmlLayoutEditor.AllowXmlFormatting = true;
            this.xmlLayoutEditor.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.xmlLayoutEditor.IsSML = false;
            this.xmlLayoutEditor.Location = new System.Drawing.Point(12, 26);
            this.xmlLayoutEditor.Name = "xmlLayoutEditor";
            this.xmlLayoutEditor.ReadOnly = false;
            this.xmlLayoutEditor.Size = new System.Drawing.Size(480, 278);
            this.xmlLayoutEditor.TabIndex = 0;
            this.xmlLayoutEditor.WordWrap = false;
            // 
            // XmlEditorWindow
            // 
            this.AcceptButton = this.bOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.bCancel;
            this.ClientSize = new System.Drawing.Size(504, 345);
            this.Controls.Add(this.cbIsXml);
            this.Controls.Add(this.bCancel);
            this.Controls.Add(this.bOK);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.xmlLayoutEditor);
            this.Controls.Add(this.tbTextEditor);
            this.DoubleBuffered = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "XmlEditorWindow";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "XML/SML Editor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.XmlEditorWindow_FormClosing);
            this.Shown += new System.EventHandler(this.EquipmentLayoutEditor_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private XmlEditor xmlLayoutEditor;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Button bOK;
        private System.Windows.Forms.Button bCancel;
        private System.Windows.Forms.TextBox tbTextEditor;
        private System.Windows.Forms.CheckBox cbIsXml;
    }
}
