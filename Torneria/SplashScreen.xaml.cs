using System.Windows;
using System.Windows.Controls;

namespace Torneria
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            // Loads the XAML layout; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
