using System.Windows;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
    }
}
