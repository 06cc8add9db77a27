using System.Windows;

namespace mibelia
{
    public partial class App : Application
    {
    }
}
