// Stand-in for Material.Avalonia's TextFieldAssist (not served by this registry): Label is the
// field's caption, shown as the box's placeholder when the box has no placeholder of its own.
using Avalonia;
using Avalonia.Controls;

namespace Material.Styles.Assists;

public class TextFieldAssist
{
    public static readonly AttachedProperty<string?> LabelProperty =
        AvaloniaProperty.RegisterAttached<TextBox, string?>("Label", typeof(TextFieldAssist));

    static TextFieldAssist()
    {
        LabelProperty.Changed.AddClassHandler<TextBox>((box, e) =>
        {
            // A placeholder that the label put there follows the label, e.g. on a language switch.
            if (box.PlaceholderText == null || box.PlaceholderText == (string?)e.OldValue)
                box.PlaceholderText = (string?)e.NewValue;
        });
    }

    public static string? GetLabel(TextBox box) => box.GetValue(LabelProperty);

    public static void SetLabel(TextBox box, string? value) => box.SetValue(LabelProperty, value);
}
