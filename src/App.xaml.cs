/*
 * WPF application object whose constructor loads its XAML-declared markup.
 */
using System.Windows;

namespace NeuralClone
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }
    }
}
