using System.Windows;

namespace TslTools;

public partial class App : Application
{
}
