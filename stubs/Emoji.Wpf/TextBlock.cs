// Stand-in for the Emoji.Wpf package: a plain WPF TextBlock. Colour-emoji rendering is not rebuilt;
// emoji show as the system font draws them.
namespace Emoji.Wpf
{
    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }
}
