using System.Windows;

namespace PreInstallationChecker
{
    public partial class App : Application
    {
    }
}
