using System.Windows;

namespace VALBEREL
{
    public partial class App : Application
    {
    }
}
