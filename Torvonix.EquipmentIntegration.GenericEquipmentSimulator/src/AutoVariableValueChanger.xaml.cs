/*
 * A WPF user control that, while active, changes one named equipment variable on a timer and can
 * report each change through a configured message handler. It finds the variable through an
 * EquipmentXAMLContext set as its DataContext. A hidden MyDataContext binding notices when that
 * context arrives, and SetVarValueBinding then binds the displayed value and calls UpdateState.
 * UpdateState is reached from IsActive, ValueChangeInterval, VariableName and data-context
 * changes; under the SyncTimer lock it arms a one-shot System.Threading.Timer and records this in
 * the private State flag. Each tick moves to the UI thread, computes and range-checks the new
 * value, writes it, and re-arms the timer only while State is still true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Threading;
using Torvonix.SECS.AutoSecsHandler;
using Torvonix.Utilities;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    public partial class AutoVariableValueChanger : UserControl, IDisposable
    {        
        /// <summary>
        /// One-shot timer: every Change call passes -1 as the period, so it fires once per arming
        /// and the tick re-arms it. Dispose sets it to null, and every other user checks for that
        /// under SyncTimer.
        /// </summary>
        private Timer _Timer = null;
        /// <summary>
        /// Only used after a tick has been marshalled to the UI thread, so all draws happen on that
        /// one thread.
        /// </summary>
        private Random _Rnd = new Random();
        /// <summary>
        /// Guards _Timer and the State flag across UpdateState, the re-arm at the end of a tick,
        /// and Dispose.
        /// </summary>
        private object SyncTimer = new object();

        #region Constructors
        public AutoVariableValueChanger()
        {
            // Created dormant, with due time and period of -1 (Timeout.Infinite). Nothing fires
            // until UpdateState arms it with a positive interval.
            this._Timer = new Timer(OnChangeVariableValueTimer, null, -1, -1);

            InitializeComponent();
                                    
            // A Binding with no path binds to the DataContext itself, so the MyDataContext
            // callback runs whenever the inherited or assigned DataContext changes.
            this.SetBinding(MyDataContextProperty, new Binding());
            // Elements inside LayoutRoot bind to this control's own properties. The control itself
            // keeps the inherited DataContext, which Context reads.
            LayoutRoot.DataContext = this;     
        }
        #endregion Constructors


        #region DataContext
        /// <summary>
        /// Sets the binding so we know when the data context is set.
        /// </summary>
        private static DependencyProperty MyDataContextProperty = DependencyProperty.Register(
            "MyDataContext",
            typeof(object),
            typeof(AutoVariableValueChanger),
            new PropertyMetadata("",
                delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
                {
                    // The callback ignores the new value and rebuilds the value binding from the
                    // current DataContext and VariableName.
                    if (d is AutoVariableValueChanger)
                    {
                        (d as AutoVariableValueChanger).SetVarValueBinding();
                    }
                }));
        #endregion DataContext


        #region Properties

        #region Display

        /// <summary>
        /// The three display flags default to true. This class only stores them; nothing here reads
        /// them.
        /// </summary>
        public static DependencyProperty ShowStateProperty = DependencyProperty.Register(
            "ShowState",
            typeof(bool),
            typeof(AutoVariableValueChanger),
            new PropertyMetadata(true)
            );

        public bool ShowState
        {
            get { return (bool)GetValue(ShowStateProperty); }
            set { SetValue(ShowStateProperty, value); }
        }
        
        #region ShowVariableName

        public static DependencyProperty ShowVariableNameProperty = DependencyProperty.Register(
            "ShowVariableName",
            typeof(bool),
            typeof(AutoVariableValueChanger),
            new PropertyMetadata(true)
            );

        public bool ShowVariableName
        {
            get { return (bool)GetValue(ShowVariableNameProperty); }
            set { SetValue(ShowVariableNameProperty, value); }
        }

        #endregion ShowVariableName

        #region ShowVariableValue

        public static DependencyProperty ShowVariableValueProperty = DependencyProperty.Register(
            "ShowVariableValue",
            typeof(bool),
            typeof(AutoVariableValueChanger),
            new PropertyMetadata(true)
            );

        public bool ShowVariableValue
        {
            get { return (bool)GetValue(ShowVariableValueProperty); }
            set { SetValue(ShowVariableValueProperty, value); }
        }

        #endregion ShowVariableValue

        #endregion Display

        #region State

        /// <summary>
        /// Private record of whether the timer is armed, separate from the public IsActive request.
        /// IsActive can be true while State is false, for example when the interval is zero or the
        /// variable was not found.
        /// </summary>
        private static DependencyProperty StateProperty = DependencyProperty.Register(
            "State",
            typeof(bool),
            typeof(AutoVariableValueChanger)
            );

        private bool State
        {
            get { return (bool)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        /// <summary>
        /// Each change runs UpdateState with the new value. WPF raises no callback when the
        /// property is set to the value it already has.
        /// </summary>
        public static DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive",
            typeof(bool),
            typeof(AutoVariableValueChanger),
            new PropertyMetadata(false,
                delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
                {
                    if (d is AutoVariableValueChanger && e.NewValue is bool)
                    {
                        (d as AutoVariableValueChanger).UpdateState((bool)e.NewValue);
                    }
                })
            );
        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        /// <summary>
        /// Updates the AVC State
        /// </summary>
        /// <param name="newState">true to start the timer, false to stop the timer</param>
        private void UpdateState(bool newState)
        {
            // Any exception is swallowed, so a failure leaves the changer in whatever state it had
            // reached.
            try
            {
                lock (SyncTimer)
                {
                    // Null after Dispose; from then on the changer can never start.
                    if (_Timer == null)
                    {
                        return;
                    }
                    // A running changer whose interval has dropped to zero or less goes on below,
                    // so it is stopped instead of re-arming with that due time after each tick.
                    if (newState == State && (!State || ValueChangeInterval > 0))
                    {
                        // The changer is already in the requested state. A stopped changer stays
                        // stopped, and a running one with a positive interval keeps its pending
                        // due time instead of being re-armed.
                        return;
                    }

                    if (newState)
                    {
                        // Example: IsActive true with ValueChangeInterval 500 arms a tick in 500
                        // ms. With 0, the timer is disarmed and State stays false until a positive
                        // interval arrives.
                        if (ValueChangeInterval > 0)
                        {
                            State = true;
                            _Timer.Change(ValueChangeInterval, -1);
                        }
                        else
                        {
                            _Timer.Change(-1, -1);
                            State = false;
                        }
                    }
                    else
                    {
                        _Timer.Change(-1, -1);
                        State = false;
                    }
                }
            }
            catch
            { }
        }
        #endregion State

        #region VariableName

        /// <summary>
        /// Changing the name rebinds the displayed value to the new variable and re-runs
        /// UpdateState. An empty name clears the display instead.
        /// </summary>
        public static DependencyProperty VariableNameProperty = DependencyProperty.Register(
            "VariableName",
            typeof(string),
            typeof(AutoVariableValueChanger),
            new PropertyMetadata("",
                delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
                {
                    if (d is AutoVariableValueChanger)
                    {
                        (d as AutoVariableValueChanger).SetVarValueBinding();
                    }
                })
            );

        public string VariableName
        {
            get { return (string)GetValue(VariableNameProperty); }
            set { SetValue(VariableNameProperty, value); }
        }

        #endregion VariableName

        #region VariableChangedHandlerName

        /// <summary>
        /// Name of an entry in the configuration's HandlerCollection, sent after a tick writes a
        /// value. An empty or unmatched name sends nothing.
        /// </summary>
        public static DependencyProperty VariableChangedHandlerNameProperty = DependencyProperty.Register(
            "VariableChangedHandlerName",
            typeof(string),
            typeof(AutoVariableValueChanger)
            );

        public string VariableChangedHandlerName
        {
            get { return (string)GetValue(VariableChangedHandlerNameProperty); }
            set { SetValue(VariableChangedHandlerNameProperty, value); }

        }

        #endregion VariableChangedHandlerName

        #region InvokeHandlerIfValueNotChanged

        /// <summary>
        /// When true, a tick whose computed value falls outside MinimumValue..MaximumValue still
        /// sends the handler, carrying the unchanged current value.
        /// </summary>
        public static DependencyProperty InvokeHandlerIfValueNotChangedProperty = DependencyProperty.Register(
            "InvokeHandlerIfValueNotChanged",
            typeof(bool),
            typeof(AutoVariableValueChanger),
            new PropertyMetadata(false)
            );

        public bool InvokeHandlerIfValueNotChanged
        {
            get { return (bool)GetValue(InvokeHandlerIfValueNotChangedProperty); }
            set { SetValue(InvokeHandlerIfValueNotChangedProperty, value); }

        }

        #endregion InvokeHandlerIfValueNotChanged

        #region ValueChangeType

        /// <summary>
        /// Selects the computation in OnChangeVariableValueTimer: ConstantIncrement, Random, or,
        /// for any other value, a random step added to the current value.
        /// </summary>
        public static DependencyProperty ValueChangeTypeProperty = DependencyProperty.Register(
            "ValueChangeType",
            typeof(ValueChangeTypes),
            typeof(AutoVariableValueChanger)
            );

        public ValueChangeTypes ValueChangeType
        {
            get { return (ValueChangeTypes)GetValue(ValueChangeTypeProperty); }
            set { SetValue(ValueChangeTypeProperty, value); }

        }

        #endregion ValueChangeType

        #region ValueChangeInterval

        /// <summary>
        /// Changing the interval goes back through UpdateState with the current IsActive. If the
        /// changer is already running, a positive interval only takes effect at the next re-arm
        /// after a tick, and an interval of zero or less stops it.
        /// </summary>
        public static DependencyProperty ValueChangeIntervalProperty = DependencyProperty.Register(
            "ValueChangeInterval",
            typeof(int),
            typeof(AutoVariableValueChanger),
             new PropertyMetadata(0,
                delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
                {
                    if (d is AutoVariableValueChanger && e.NewValue is int)
                    {
                        (d as AutoVariableValueChanger).UpdateState((d as AutoVariableValueChanger).IsActive);
                    }
                })            
            );

        public int ValueChangeInterval
        {
            get { return (int)GetValue(ValueChangeIntervalProperty); }
            set { SetValue(ValueChangeIntervalProperty, value); }
        }

        #endregion ValueChangeInterval

        #region MaximumValue

        /// <summary>
        /// MinimumValue and MaximumValue bound every written value inclusively. In Random mode they
        /// are also the range the value is drawn from.
        /// </summary>
        public static DependencyProperty MaximumValueProperty = DependencyProperty.Register(
            "MaximumValue",
            typeof(decimal),
            typeof(AutoVariableValueChanger)
            );

        public decimal MaximumValue
        {
            get { return (decimal)GetValue(MaximumValueProperty); }
            set { SetValue(MaximumValueProperty, value); }
        }

        #endregion MaximumValue

        #region MinimumValue

        public static DependencyProperty MinimumValueProperty = DependencyProperty.Register(
            "MinimumValue",
            typeof(decimal),
            typeof(AutoVariableValueChanger)
            );

        public decimal MinimumValue
        {
            get { return (decimal)GetValue(MinimumValueProperty); }
            set { SetValue(MinimumValueProperty, value); }
        }

        #endregion MinimumValue

        #region MaximumIncrement

        /// <summary>
        /// The increment pair is the step range for random steps. In ConstantIncrement mode the
        /// step is MinimumIncrement, or MaximumIncrement when MinimumIncrement is zero.
        /// </summary>
        public static DependencyProperty MaximumIncrementProperty = DependencyProperty.Register(
            "MaximumIncrement",
            typeof(decimal),
            typeof(AutoVariableValueChanger)
            );

        public decimal MaximumIncrement
        {
            get { return (decimal)GetValue(MaximumIncrementProperty); }
            set { SetValue(MaximumIncrementProperty, value); }
        }

        #endregion MaximumIncrement

        #region MinimumIncrement

        public static DependencyProperty MinimumIncrementProperty = DependencyProperty.Register(
            "MinimumIncrement",
            typeof(decimal),
            typeof(AutoVariableValueChanger)
            );

        public decimal MinimumIncrement
        {
            get { return (decimal)GetValue(MinimumIncrementProperty); }
            set { SetValue(MinimumIncrementProperty, value); }
        }

        #endregion MinimumIncrement

        #endregion Properties

        #region Auto change value methods

        /// <summary>
        /// Null when the DataContext is missing or is not an EquipmentXAMLContext. A tick then
        /// stops the changer, and SetVarValueBinding only blanks the display.
        /// </summary>
        private EquipmentXAMLContext Context
        {
            get { return DataContext as EquipmentXAMLContext; }
        }

        /// <summary>
        /// Timer callback. It first runs on a thread-pool thread and re-enters itself on the UI
        /// thread, where the dependency properties and the variable are read. Apart from the exits
        /// that call UpdateState(false), it ends by re-arming the timer.
        /// </summary>
        private void OnChangeVariableValueTimer(object state)
        {
            try
            {
                // Dispatcher.Invoke is synchronous, so the pool thread waits until the UI-thread
                // pass, including the re-arm, has finished.
                if (Thread.CurrentThread != Dispatcher.Thread)
                {
                    //enter UI thread to get rid of threading platformnotsupported exception
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        OnChangeVariableValueTimer(state);
                    }));
                    return;
                }

                if (!string.IsNullOrEmpty(VariableName) && Context != null)
                {

                    EquipmentVariable variable = Context.Variables.NamedVariable[VariableName];
                    if (variable != null)
                    {
                        // The variable's SECS item format decides whether it is changed at all. It
                        // also gives the CLR type the result is converted back to.
                        Type valueType = SecsFormatHelper.SecsItemTypeToSystemType(variable.ValueFormat);
                        if (valueType.IsNumber())
                        {
                            decimal computedVal;
                            if (ValueChangeType == ValueChangeTypes.ConstantIncrement)
                            {
                                // Example: current 10, MinimumIncrement 0 and MaximumIncrement 2.5
                                // give 12.5. A negative step counts down.
                                computedVal = Convert.ToDecimal(variable.CurrentValue) + (MinimumIncrement != 0 ? MinimumIncrement : MaximumIncrement);
                            }
                            else
                            {
                                decimal max, min, current;
                                // Random draws an absolute value within
                                // MinimumValue..MaximumValue, since current is 0. The remaining
                                // type draws a step within the increment range and adds it to the
                                // current value.
                                if (ValueChangeType == ValueChangeTypes.Random)
                                {
                                    min = MinimumValue;
                                    max = MaximumValue;
                                    current = 0;
                                }
                                else
                                {
                                    min = MinimumIncrement;
                                    max = MaximumIncrement;
                                    current = Convert.ToDecimal(variable.CurrentValue);
                                }
                                if (valueType.IsIntegerNumber())
                                {
                                    // Random.Next excludes its upper bound, and Convert.ToInt32
                                    // rounds the decimals, so min 1 and max 4 give 1, 2 or 3. A
                                    // min greater than max throws, and the catch below turns that
                                    // into a stop.
                                    computedVal = current + _Rnd.Next(Convert.ToInt32(min), Convert.ToInt32(max));
                                }
                                else
                                {
                                    // Fractional draw in [min, max): min 1.0, max 2.0 and
                                    // NextDouble 0.25 give 1.25, which is added to current.
                                    computedVal = current + (min + ((decimal)_Rnd.NextDouble() * (max - min)));
                                }
                            }
                            // Out-of-range results are discarded, not clamped. With
                            // ConstantIncrement, a value of 99, step 2 and MaximumValue 100, the
                            // variable stays at 99 on every later tick.
                            if (computedVal >= MinimumValue && computedVal <= MaximumValue)
                            {
                                // Convert.ChangeType turns the decimal back into the variable's
                                // own numeric type before it is stored.
                                variable.CurrentValue = Convert.ChangeType(computedVal, valueType);
                                InvokeVarValueChangedHandler(variable.CurrentValue);
                            }
                            else if (InvokeHandlerIfValueNotChanged)
                            {
                                InvokeVarValueChangedHandler(variable.CurrentValue);
                            }
                        }
                        else
                        {
                        }


                        // The timer is re-armed only here and only while State is true, so a stop
                        // made by UpdateState or Dispose between ticks is not undone. The due time
                        // uses the interval current at this moment. Non-numeric variables also
                        // reach this point, so they keep the timer running without being changed.
                        lock (SyncTimer)
                        {
                            if (_Timer != null && State)
                            {
                                _Timer.Change(ValueChangeInterval, -1);
                            }
                        }
                    }
                    else
                    {
                        // An unknown variable name stops the changer for good, until IsActive is
                        // toggled again or the name or data context is set again.
                        UpdateState(false);
                    }
                }
                else
                {
                    // No context or name yet: the changer stops here and SetVarValueBinding starts
                    // it again once both are there.
                    UpdateState(false);
                }
            }
            catch
            {
                // Any failure, such as a conversion, a bad Random range or a handler send, stops
                // the changer.
                UpdateState(false);
            }
        }

        /// <summary>
        /// Sends the handler named by VariableChangedHandlerName with the parameters VariableName
        /// and NewValue (the value's text, or null), plus the collection's global parameters. Its
        /// exceptions reach the tick's catch.
        /// </summary>
        private void InvokeVarValueChangedHandler(object newValue)
        {
            if (Context != null && !string.IsNullOrEmpty(VariableChangedHandlerName))
            {
                AutoMessageHandler handler = Context.Configuration.HandlerCollection.FirstOrDefault(h => h.Name == VariableChangedHandlerName);
                if (handler != null)
                {
                    Dictionary<string, string> messageParams = new Dictionary<string, string>();
                    messageParams["VariableName"] = VariableName;
                    messageParams["NewValue"] = newValue != null ? newValue.ToString() : null;
                    handler.ManualSend(messageParams, Context.Configuration.HandlerCollection.GlobalParameters, false);
                }
            }
        }

        /// <summary>
        /// Example: the name Temp gives the path Variables.NamedVariable[Temp].CurrentValue,
        /// resolved against Context rather than against LayoutRoot's DataContext.
        /// </summary>
        private void SetVarValueBinding()
        {
            if (!string.IsNullOrEmpty(VariableName) && Context != null)
            {
                txtVarValue.SetBinding(TextBlock.TextProperty, new Binding(string.Format("Variables.NamedVariable[{0}].CurrentValue", VariableName))
                {
                    Source = Context
                });
                txtNameSeparator.Text = ":";
                UpdateState(IsActive);
            }
            else
            {
                // With no name or context, the value text and separator are blanked but the timer
                // is left alone. A running changer stops itself on its next tick.
                txtVarValue.Text = "";
                txtNameSeparator.Text = "";
            }
        }
        #endregion Auto change value methods


        #region IDisposable Members

        /// <summary>
        /// The timer is stopped, disposed and dropped under the same lock that ticks use when
        /// re-arming, so no tick can start it again afterwards.
        /// </summary>
        public void Dispose()
        {
            try
            {
                lock (SyncTimer)
                {
                    if (_Timer != null)
                    {
                        _Timer.Change(-1, -1);
                        _Timer.Dispose();
                    }
                    _Timer = null;

                    // Clearing both data contexts detaches the control from the equipment context
                    // and detaches LayoutRoot from the control's own properties.
                    DataContext = null;
                    LayoutRoot.DataContext = null;
                }

            }
            catch
            { }
        }
        #endregion
    }
}
