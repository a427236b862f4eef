namespace MovieDB
{
    public partial class App : System.Windows.Application
    {
    }
}
