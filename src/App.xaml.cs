using System.Windows;

namespace EXIFSpy
{
    public partial class App : System.Windows.Application
    {
    }
}
