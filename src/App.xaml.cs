using System.Windows;

namespace PhasmoChrono
{
    public partial class App : Application
    {
    }
}
