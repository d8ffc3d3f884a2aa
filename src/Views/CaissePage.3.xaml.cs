using BeltaZo.Controls;
using BeltaZo.Data;
using BeltaZo.Models;

namespace BeltaZo.Views;

public partial class CaissePage : ContentPage
{
    /// <summary>
    /// Loads the XAML grid; its tap and button handlers live in other parts of this partial class.
    /// </summary>
    public CaissePage()
    {
        // Must run first so named elements and bindings exist.
        InitializeComponent();
    }
}
