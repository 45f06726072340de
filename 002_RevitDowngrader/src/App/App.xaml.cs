using System.Windows;

namespace RevitDowngrader.App
{
    public partial class App : Application
    {
    }
}
