using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Torvonix.SECS.AutoSecsHandler;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
	/// <summary>
	/// Trigger control to sending any communications message
	/// </summary>
	public partial class TriggerHandler : UserControl, IDisposable
	{
		/// <summary>
		/// The button text property
		/// </summary>
		public static DependencyProperty ButtonTextProperty = DependencyProperty.Register(
		 "ButtonText",
		 typeof(string),
		 typeof(TriggerHandler)
		);
		/// <summary>
		/// Gets or sets the button text.
		/// </summary>
		/// <value>
		/// The button text.
		/// </value>
		public string ButtonText
		{
			get { return (string)GetValue(ButtonTextProperty); }
			set { SetValue(ButtonTextProperty, value); }
		}
		/// <summary>
		/// The BUTTO back color property
		/// </summary>
		public static DependencyProperty ButtonBackColorProperty = DependencyProperty.Register(
		 "ButtonBackColor",
		 typeof(Color),
		 typeof(TriggerHandler),
		 new PropertyMetadata(Colors.Silver,(s,e)=>
		 {
			 (s as TriggerHandler).GradientBackColor = (Color)e.NewValue;
		 })
		);
		/// <summary>
		/// Gets or sets the color of the button back.
		/// </summary>
		/// <value>
		/// The color of the button back.
		/// </value>
		public Color ButtonBackColor
		{
			get { return (Color)GetValue(ButtonBackColorProperty); }
			set { SetValue(ButtonBackColorProperty, value); }
		}
		/// <summary>
		/// The gradient back color property
		/// </summary>
		public static DependencyProperty GradientBackColorProperty = DependencyProperty.Register(
		 "GradientBackColor",
		 typeof(Color),
		 typeof(TriggerHandler),
		 new PropertyMetadata(Colors.White)
		);
		/// <summary>
		/// Gets or sets the color of the gradient back.
		/// </summary>
		/// <value>
		/// The color of the gradient back.
		/// </value>
		public Color GradientBackColor
		{
			get { return (Color)GetValue(GradientBackColorProperty); }
			set { SetValue(GradientBackColorProperty, value); }
		}
		/// <summary>
		/// The button fore color property
		/// </summary>
		public static DependencyProperty ButtonForeColorProperty = DependencyProperty.Register(
		 "ButtonForeColor",
		 typeof(Brush),
		 typeof(TriggerHandler),
		 new PropertyMetadata(Brushes.Black)
		);
		/// <summary>
		/// Gets or sets the color of the button fore.
		/// </summary>
		/// <value>
		/// The color of the button fore.
		/// </value>
		public Brush ButtonForeColor
		{
			get { return (Brush)GetValue(ButtonForeColorProperty); }
			set { SetValue(ButtonForeColorProperty, value); }
		}

		/// <summary>
		/// The command name property
		/// </summary>
		public static DependencyProperty CommandNameProperty = DependencyProperty.Register(
		 "CommandName",
		 typeof(string),
		 typeof(TriggerHandler)
		);
		/// <summary>
		/// Gets or sets the name of the command.
		/// </summary>
		/// <value>
		/// The name of the command.
		/// </value>
		public string CommandName
		{
			get { return (string)GetValue(CommandNameProperty); }
			set { SetValue(CommandNameProperty, value); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TriggerHandler"/> class.
		/// </summary>
		public TriggerHandler()
        {
            InitializeComponent();
            LayoutRoot.DataContext = this;
        }

		/// <summary>
		/// Handles the Click event of the Button control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
		private void Button_Click(object sender, RoutedEventArgs e)
        {
            AutoMessageHandler sendMessageHandler = null;
            var ctxXAML = DataContext as EquipmentXAMLContext;
            if (ctxXAML != null)
            {
                // The handler is found by CommandName; if none matches, or there is no equipment
                // context, the click does nothing.
                sendMessageHandler = ctxXAML.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == CommandName);
            }
            if (sendMessageHandler != null)
            {
                // The message is sent with an empty event parameter set, so only global parameters
                // supply its values.
                Dictionary<string,string> eventParameters = new Dictionary<string,string>();
                sendMessageHandler.ManualSend(eventParameters, ctxXAML.Configuration.HandlerCollection.GlobalParameters, true);
            }
        }

        #region IDisposable Pattern

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		public void Dispose()
        {
            try
            {
                // Clearing the data context drops references to the equipment context so the
                // control no longer reaches the handler collection.
                DataContext = null;
                LayoutRoot.DataContext = null;
            }
            catch
            {
            }
        }
		#endregion
	}
}
