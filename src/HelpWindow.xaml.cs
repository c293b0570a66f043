using System.Windows;

namespace PhasmoChrono
{
    /// <summary>
    /// Aide contextuelle affichée à droite de la fenêtre des paramètres, qui la place et la ferme.
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }
    }
}
