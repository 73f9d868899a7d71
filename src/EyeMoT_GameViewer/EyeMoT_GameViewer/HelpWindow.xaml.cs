/*
 * Code-behind for the help window; its constructor only loads the XAML-defined content.
 */
using System.Windows;

namespace EyeMoT_GameViewer
{
    /// <summary>
    /// HelpWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }
    }
}
