namespace TedarikciPlus;

public partial class MainWindow
{
}
