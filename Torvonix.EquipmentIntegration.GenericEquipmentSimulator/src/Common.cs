using System;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// How a simulated value changes between updates.
    /// </summary>
    public enum ValueChangeTypes
    {
        Random, RandomIncrement, ConstantIncrement
    }

    /// <summary>
    /// Load port direction; the values match SharedDataType one for one.
    /// </summary>
    public enum SharedLoadPortType
    {
        InputAndOutput,
        Input,
        Output
    }
    public enum SharedDataType
    {
        InputAndOutput,
        Input,
        Output
    }

    /// <summary>
    /// The replay side the user toggles on the Replay tab.
    /// </summary>
    public enum MessageDirection
    {
        Primary,
        Secondary
    }
}
