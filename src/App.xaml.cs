namespace TweakDeck;

public partial class App : System.Windows.Application
{
}
