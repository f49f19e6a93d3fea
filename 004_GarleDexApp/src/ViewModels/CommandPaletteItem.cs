namespace GarleDex.App.ViewModels;

/// <summary>
/// Represents a command in the palette. The label and category fields hold
/// localization keys; the UI is responsible for resolving them.
///
/// `Keywords` is a separate field (not derived from the label) so commands can
/// carry search aliases that don't appear in the user-facing label.
/// </summary>
public sealed record CommandPaletteItem(
    string Id,
    string Glyph,
    string LabelKey,
    string CategoryKey,
    string Keywords,
    string? PageKey = null,
    string? ActionKey = null);
