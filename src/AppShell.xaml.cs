/*
 * Shell with no code beyond loading its XAML-defined content.
 */
namespace BeltaZo
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
