using System.Windows;

namespace RenleVel
{
    public partial class App : Application
    {
    }
}
