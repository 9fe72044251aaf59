using System.Windows;

namespace PrireRex.Client;

public partial class App : Application
{
}
