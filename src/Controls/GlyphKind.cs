namespace TalroVan.Controls;

/// <summary>
/// The shapes IconGlyph.Draw knows; PillButton and the forms pick one by name.
/// </summary>
public enum GlyphKind
{
    Power,
    Bolt,
    Shield,
    Gear,
    Telegram,
    Database,
    Speedometer,
    Dots,
    Refresh,
    Gift,
}
