// Stand-in for TextBox.PlaceholderText, which Mono's WinForms lacks. Mono's text box draws no cue
// text, so the hint is shown as the box's tooltip instead.
namespace System.Windows.Forms;

/// <summary>TextBox.PlaceholderText for Mono, as an extension property.</summary>
public static class TextBoxPlaceholder
{
    private static readonly ToolTip Tip = new();

    extension(TextBox box)
    {
        /// <summary>The hint for what to type; shown when the pointer rests on the box.</summary>
        public string PlaceholderText
        {
            get => Tip.GetToolTip(box);
            set => Tip.SetToolTip(box, value);
        }
    }
}
