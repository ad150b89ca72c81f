namespace MediaBridge;
public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
