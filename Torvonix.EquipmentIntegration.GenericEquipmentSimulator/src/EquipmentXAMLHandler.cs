/*
 * Hosts equipment layout XAML in a Grid. Setting XAML tears down the current content and parses
 * the new text into the container, with its DataContext set to the EquipmentXAMLContext built from
 * a Configuration. SetConfiguration only swaps the context object, so the XAML must be set again
 * afterwards for the layout to see the new context. Teardown walks the logical tree, clearing data
 * contexts and disposing IDisposable controls such as AutoVariableValueChanger.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Torvonix.Utilities;
using System.Windows;
using System.Windows.Markup;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    class EquipmentXAMLHandler : IDisposable
    {
        Grid Container { get; set; }
        
        EquipmentXAMLContext Context { get; set; }
        
        string _XAML = null;
        public string XAML
        {
            get
            {
                return _XAML;
            }
            set
            {
                _XAML = value;
                LoadXAML();
            }
        }
        
        /// <summary>
        /// Raised after each load that reaches parsing: with an empty string on success, or with
        /// the parser's message on a XamlParseException.
        /// </summary>
        public event Action<string> XAMLParsingError = null;

        public EquipmentXAMLHandler(Grid container)
        {
            Container = container;
        }

        /// <summary>
        /// Each element's DataContext is cleared before recursing into it, and the element is
        /// disposed after its children, so bindings detach before disposal. The container passed in
        /// is walked but not itself disposed.
        /// </summary>
        void DisposeControls(UIElement control)
        {
            // handle control disposing
            if (control is ContentControl)
            {
                if ((control as ContentControl).Content is FrameworkElement)
                {
                    ((control as ContentControl).Content as FrameworkElement).DataContext = null;
                }
                if ((control as ContentControl).Content is UIElement)
                {
                    DisposeControls((control as ContentControl).Content as UIElement);
                }
                if ((control as ContentControl).Content is IDisposable)
                {
                    ((control as ContentControl).Content as IDisposable).Dispose();
                }
            }
            // A decorator's child and an items container's elements are walked like a panel's
            // children, so controls nested in a Border or an items container are disposed too.
            if (control is Panel || control is Decorator || control is ItemsControl)
            {
                foreach (UIElement child in LogicalTreeHelper.GetChildren(control).OfType<UIElement>())
                {
                    if (child is FrameworkElement)
                    {
                        (child as FrameworkElement).DataContext = null;
                    }
                    DisposeControls(child);
                    if (child is IDisposable)
                    {
                        (child as IDisposable).Dispose();
                    }
                }
            }
        }

        void LoadXAML()
        {
            try
            {
                DisposeControls(Container);
                // Old content is removed even when the new XAML is empty or fails to parse, which
                // leaves the container blank.
                Container.Children.Clear();
                if (string.IsNullOrEmpty(XAML))
                {
                    return;
                }

                ParserContext pc = new ParserContext();
                // Maps the assembly by its simple name, the part of the full name before the first
                // comma.
                pc.XamlTypeMapper = new XamlTypeMapper(new[] { GetType().Assembly.FullName.Split(new[] { ',' })[0] });
                pc.XmlnsDictionary[""] = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
                pc.XmlnsDictionary["x"] = "http://schemas.microsoft.com/winfx/2006/xaml";
                // The my prefix resolves to this class's namespace and assembly, so layouts can
                // use the simulator's own controls without declaring it.
                pc.XmlnsDictionary["my"] = string.Format("clr-namespace:{0};assembly={1}", GetType().Namespace, GetType().Assembly.GetName().Name);


                string xaml = XAML;
                // A quoted path starting with ./ is made absolute, so Source="./img.png" points
                // into the current directory at parse time.
                xaml = xaml.Replace("\"./", string.Format("\"{0}/", Environment.CurrentDirectory));
                FrameworkElement parsedControl = XamlReader.Parse(xaml, pc) as FrameworkElement;

                Container.Children.Add(parsedControl);

                // Context is whatever SetConfiguration last created, and it may be null.
                parsedControl.DataContext = Context;

                if (XAMLParsingError != null)
                {
                    XAMLParsingError("");
                }
            }
            catch (XamlParseException exParse)
            {
                if (XAMLParsingError != null)
                {
                    XAMLParsingError(exParse.Message);
                }
            }
            catch (Exception ex)
            {
                // Other failures are shown in a message box titled after the window that holds the
                // container.
                MessageBox.Show(ex.Message, Window.GetWindow(Container).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }

        public void SetConfiguration(Configuration config)
        {
            if (Context != null)
            {
                Context.Dispose();
                if (Container != null && Container.Children != null)
                {
                    FrameworkElement oldControl = Container.Children.OfType<FrameworkElement>().FirstOrDefault();
                    if (oldControl != null)
                    {
                        oldControl.DataContext = null;
                    }
                }
            }

            // The new context is not attached to any layout already loaded; it reaches controls
            // only on the next XAML load.
            Context = new EquipmentXAMLContext(config);
        }

        #region IDisposable Members

        public void Dispose()
        {
            try
            {
                if (Context != null)
                {
                    try
                    {
                        Context.Dispose();
                    }
                    catch
                    { }
                    Context = null;
                }
            }
            catch
            { }

            // Controls are disposed but stay in the container.
            if (Container != null)
            {
                DisposeControls(Container);
            }

            Container = null;
        }

        #endregion
    }
}
