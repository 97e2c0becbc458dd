using System.Windows;

namespace CellTool;

public partial class App : Application
{
}
