using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    /// <summary>
    /// Opens the one handler editor window on the collection, or brings it forward.
    /// </summary>
    public class HandlerCollectionTypeEditor : UITypeEditor
    {
        /// <summary>
        /// One window is shared by every edit from any grid. It is reused until the user closes it,
        /// and CloseWindow drops it.
        /// </summary>
        private static AutoSecsHandlerPropertiesWindow _Window = null;

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            AutoMessageHandlerCollection collection = value as AutoMessageHandlerCollection;
            if (collection != null)
            {
                if (_Window == null || _Window.IsDisposed)
                {
                    _Window = new AutoSecsHandlerPropertiesWindow();
                    _Window.HideFileControls = true;
                }
                // Rebinding happens only for a different collection, so reopening the same
                // collection keeps the window's current state.
                if (!ReferenceEquals(_Window.HandlerCollection, collection))
                {
                    _Window.SetHandlerCollection(collection);
                }
                // Show, not ShowDialog, so the window stays open beside the grid. The value comes
                // back unchanged because edits go into the collection itself.
                _Window.Show();
                _Window.BringToFront();
            }
            return value;
        }

        public static void CloseWindow()
        {
            if (_Window != null && !_Window.IsDisposed)
            {
                _Window.Close();
            }
            _Window = null;
        }
    }
}
