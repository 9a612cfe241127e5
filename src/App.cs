namespace DccExProgrammerWpf;
public partial class App : System.Windows.Application
{
}
