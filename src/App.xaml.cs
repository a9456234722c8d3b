using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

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
