using System.Windows.Controls;

namespace MediaBridge.Controls;

/// <summary>
/// Vector USB cable-and-modem pictogram.
/// </summary>
public partial class UsbModemIcon : UserControl
{
    /// <summary>
    /// Loads the XAML-defined pictogram.
    /// </summary>
    public UsbModemIcon()
    {
        InitializeComponent();
    }
}
