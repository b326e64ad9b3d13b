/*
 * Holds optional display hints for one configuration entry. Each nullable field stays null unless
 * a caller assigns it, so unset hints carry no value.
 */
using BepInEx.Configuration;
using Brivovel.DualMastery.Assets;

namespace Brivovel.DualMastery.Configuration;

internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
    public bool? Browsable;
    public string Category;
    public string DispName;
    public bool? IsAdvanced;
    public bool? ReadOnly;
    public bool? HideDefaultButton;
    public bool? ShowRangeAsPercent;
    public object DefaultValue;
}
