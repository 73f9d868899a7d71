using System.Windows;

namespace EyeMoT_LogViewer_WPF
{
    // 애플리케이션 수준 이벤트를 제어하는데 사용할 수 있습니다.
    public partial class App : Application
    {
    }
}
