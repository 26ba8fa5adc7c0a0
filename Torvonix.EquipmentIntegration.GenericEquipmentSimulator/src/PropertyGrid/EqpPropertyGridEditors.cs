/*
 * Presents equipment parameters and equipment variables in a property grid.
 * EquipmentParametersWrapper pairs the two collections, and its converter expands the wrapper into
 * one read-only descriptor per named parameter or variable. Each descriptor is bound to the object
 * it was built with, so it ignores the component the grid passes in. Writes through a descriptor
 * copy fields into that held object. LibraryFileTypeEditor lets a string property be picked with a
 * modal file dialog filtered to .xsc files.
 */
using Torvonix.SECS.AutoSecsHandler;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Linq;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator.PropertyGrid
{
    internal class EquipmentVariablePropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// GetValue returns this object for every component, and SetValue mutates it in place.
        /// </summary>
        private EquipmentVariable _EqpVariableObj = null;

        /// <summary>
        /// The attributes mark the entry read-only and make EquipmentVariableConverter format the
        /// variable for display.
        /// </summary>
        public EquipmentVariablePropertyDescriptor(EquipmentVariable varObj, string name, string category)
            : base(name, new Attribute[] { new CategoryAttribute(category),new ReadOnlyAttribute(true), new TypeConverterAttribute(typeof(EquipmentVariableConverter)) })
        {
            _EqpVariableObj = varObj;
        }

        public override Type ComponentType
        {
            get
            {
                return typeof(EquipmentVariableCollection);
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public override Type PropertyType
        {
            get
            {
                return typeof(EquipmentVariable);
            }
        }

        public override object GetValue(object o)
        {
            return this._EqpVariableObj;
        }

        /// <summary>
        /// Copies field by field into the held variable instead of replacing it, so the collection
        /// keeps the same instance. A value that is not an EquipmentVariable (including null)
        /// clears every field and sets the format to Variant.
        /// </summary>
        public override void SetValue(object o, object value)
        {
            EquipmentVariable NewVariable = value as EquipmentVariable;
            if (NewVariable != null)
            {
                _EqpVariableObj.Name = NewVariable.Name;
                _EqpVariableObj.Id = NewVariable.Id;
                _EqpVariableObj.IsReadOnly = NewVariable.IsReadOnly;
                _EqpVariableObj.DefaultValue = NewVariable.DefaultValue;
                _EqpVariableObj.SetValue(NewVariable.CurrentValue);
                _EqpVariableObj.ValueFormat = NewVariable.ValueFormat;
            }
            else
            {
                _EqpVariableObj.Name = null;
                _EqpVariableObj.Id = null;
                _EqpVariableObj.IsReadOnly = false;
                _EqpVariableObj.DefaultValue = null;
                _EqpVariableObj.SetValue(null);
                _EqpVariableObj.ValueFormat = Torvonix.SECS.Driver.SecsItem.ItemType.Variant;
            }
        }

        /// <summary>
        /// Reset does nothing, and CanResetValue returning false keeps the grid from offering it.
        /// </summary>
        public override void ResetValue(object o)
        {
        }

        public override bool CanResetValue(object o)
        {
            return false;
        }

        /// <summary>
        /// Returning false means the grid never shows the value as changed from its default.
        /// </summary>
        public override bool ShouldSerializeValue(object o)
        {
            return false;
        }
    }

    [TypeConverter(typeof(EquipmentParametersWrapperConverter))]
    [ReadOnly(true)]
    class EquipmentParametersWrapper
    {
        internal EquipmentParameterCollection EquipmentParameters { get; private set; }
        internal EquipmentVariableCollection EquipmentVariables { get; private set; }

        public EquipmentParametersWrapper(EquipmentParameterCollection parameters, EquipmentVariableCollection variables)
        {
            this.EquipmentParameters = parameters;
            this.EquipmentVariables = variables;
        }
    }

    internal class EquipmentParametersWrapperConverter : ExpandableObjectConverter
    {
        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            // For a value that is not the wrapper, the value's own converter is used, then plain
            // property lookup.
            if (!(value is EquipmentParametersWrapper))
            {
                TypeConverter converter = TypeDescriptor.GetConverter(value);
                if (converter != null)
                {
                    return converter.GetProperties(context, value, attributes);
                }
                return TypeDescriptor.GetProperties(value, attributes);
            }
            else
            {
                EquipmentParametersWrapper EquipmentCollections = (EquipmentParametersWrapper)value;

                var Properties = new List<PropertyDescriptor>();

                // ToList iterates a new list built from the parameter collection rather than the
                // collection itself.
                foreach (EquipmentParameter Parameter in EquipmentCollections.EquipmentParameters.ToList())
                {
                    // Parameters with a null or empty Name are skipped. The check uses Name, but
                    // the entry is labelled with DisplayName.
                    if (!string.IsNullOrEmpty(Parameter.Name))
                    {
                        Properties.Add(new EquipmentParameterPropertyDescriptor(Parameter, Parameter.DisplayName, "Parameters"));
                    }
                }

                foreach (EquipmentVariable Variable in EquipmentCollections.EquipmentVariables)
                {
                    if (!string.IsNullOrEmpty(Variable.Name))
                    {
                        // Variables are labelled by Name, the same field used to filter them.
                        Properties.Add(new EquipmentVariablePropertyDescriptor(Variable, Variable.Name, "Equipment Variables"));
                    }
                }

                // All parameters come before all variables, each in collection order, and they are
                // split into the "Parameters" and "Equipment Variables" categories.
                return new PropertyDescriptorCollection(Properties.ToArray());
            }
        }

        /// <summary>
        /// Reports conversion to EquipmentParameterCollection as supported; ConvertTo gives the
        /// wrapper's parameter collection.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(EquipmentParameterCollection))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // A parameter collection is shown as the fixed text "(Collection)" instead of its
            // contents.
            if ((destinationType == typeof(string)) && (value is EquipmentParameterCollection))
            {
                return "(Collection)";
            }
            // Returns the wrapper's own collection instance, not a copy.
            if ((destinationType == typeof(EquipmentParameterCollection)) && (value is EquipmentParametersWrapper))
            {
                return (value as EquipmentParametersWrapper).EquipmentParameters;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    internal class EquipmentParameterPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// GetValue returns this object for every component, and SetValue changes it in place.
        /// </summary>
        private EquipmentParameter _EqpParamObj = null;

        /// <summary>
        /// Unlike the variable descriptor, no TypeConverter attribute is attached here, so display
        /// falls to EquipmentParameter's own converter.
        /// </summary>
        public EquipmentParameterPropertyDescriptor(EquipmentParameter param, string name,string category)
            : base(name, new Attribute[] { new CategoryAttribute(category), new ReadOnlyAttribute(true) })
        {
            _EqpParamObj = param;
        }

        public override Type ComponentType
        {
            get
            {
                return typeof(EquipmentParameterCollection);
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public override Type PropertyType
        {
            get
            {
                return typeof(EquipmentParameter);
            }
        }

        public override object GetValue(object o)
        {
            return this._EqpParamObj;
        }

        /// <summary>
        /// A non-null parameter copies Name, Index and the XML content; null or a value of another
        /// type clears Name, Index and Value.
        /// </summary>
        public override void SetValue(object o, object value)
        {
            EquipmentParameter NewParameter = value as EquipmentParameter;
            if (NewParameter != null)
            {
                _EqpParamObj.Name = NewParameter.Name;
                _EqpParamObj.Index = NewParameter.Index;
                // Only the inner XML is copied, so the held parameter keeps its own XmlValue node
                // while taking the new content.
                _EqpParamObj.XmlValue.InnerXml = NewParameter.XmlValue.InnerXml;
            }
            else
            {
                _EqpParamObj.Name = null;
                _EqpParamObj.Index = null;
                _EqpParamObj.Value = null;
            }
        }

        public override void ResetValue(object o)
        {
        }

        public override bool CanResetValue(object o)
        {
            return false;
        }

        public override bool ShouldSerializeValue(object o)
        {
            return false;
        }
    }

    internal class LibraryFileTypeEditor : UITypeEditor
    {
        public LibraryFileTypeEditor()
            : base()
        {
        }

        /// <summary>
        /// Modal style makes the grid show an ellipsis button that calls EditValue.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // A non-string value is returned as is, without opening a dialog.
            if (!(value is string))
                return value;

            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.CheckFileExists = true;
            dialog.CheckPathExists = true;
            dialog.DefaultExt = "XSC";
            dialog.FileName = (string)value;
            // An empty path leaves InitialDirectory empty so the dialog picks its default folder;
            // otherwise the current file's folder is opened, e.g. "C:\lib\a.xsc" opens in
            // "C:\lib".
            dialog.InitialDirectory = string.IsNullOrEmpty((string)value) ? "" : Path.GetDirectoryName((string)value);
            dialog.Filter = "XSC Files|*.xsc|All Files|*.*";
            dialog.FilterIndex = 1;
            dialog.Multiselect = false;
            // Restores the process's current directory after the dialog closes, so browsing does
            // not change relative-path resolution elsewhere.
            dialog.RestoreDirectory = true;
            dialog.SupportMultiDottedExtensions = true;
            // Requires a non-null context with a property descriptor. The title prefers the
            // display name and falls back to the property name.
            dialog.Title = string.Format("Choose {0}", (string.IsNullOrEmpty(context.PropertyDescriptor.DisplayName) ? context.PropertyDescriptor.Name : context.PropertyDescriptor.DisplayName));

            // On Cancel or any other result, the original path is returned unchanged.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                value = dialog.FileName;
            }
            dialog.Dispose();

            return value;
        }
    }
}
