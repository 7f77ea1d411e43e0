// Stand-in for Material.Avalonia's Card (not served by this registry): a padded, rounded, white
// panel around its child.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Material.Styles.Controls;

public class Card : ContentControl
{
    static Card()
    {
        BackgroundProperty.OverrideDefaultValue<Card>(Brushes.White);
        PaddingProperty.OverrideDefaultValue<Card>(new Thickness(16));
        CornerRadiusProperty.OverrideDefaultValue<Card>(new CornerRadius(4));
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);
}
