using System.Collections.Generic;

namespace Celeste.Mod.CelesteMod;

// note: to create a setting of type button for the options menu, use ButtonBinding
public class CelesteModModuleSettings : EverestModuleSettings
{
    public bool ShowName { get; set; } = true;
    public string DisplayName { get; set; } = "Madeline";
    // World pixels above the player's position.
    public float VerticalOffset { get; set; } = 16f;
    public float Scale { get; set; } = 0.5f;
    public string TextColor { get; set; } = "FFFFFF";
    public string OutlineColor { get; set; } = "000000";
    public bool UseOutline { get; set; } = true;
    public int TextThickness { get; set; } = 0;
    public string Alignment { get; set; } = "center";

    public bool UseGradient { get; set; } = false;
    public bool DynamicColor { get; set; } = false;
    public float DynamicColorSpeed { get; set; } = 0.5f;
    // Ten slots, since the renderer uses at most ten colours.
    public List<string> GradientColors { get; set; } = new()
    {
        "FF0000", "FF8000", "FFFF00", "00FF00", "00FFFF", "0080FF", "0000FF", "8000FF", "FF00FF", "FFFFFF"
    };
    public int GradientColorCount { get; set; } = 2;

    public bool ShowAvatar { get; set; } = false;
    public bool AvatarOnly { get; set; } = false;
    public string AvatarSide { get; set; } = "right";
    public float AvatarScale { get; set; } = 1f;
    public float AvatarVerticalOffset { get; set; } = 16f;

    // Everest calls this instead of building its default item for DisplayName.
    public void CreateDisplayNameEntry(TextMenu menu, bool inGame)
    {
        menu.Add(new IDDisplayTextOption("Display Name", DisplayName)
        {
            OnValueChange = value =>
            {
                DisplayName = value;
                SaveExternalSettings();
            }
        });
    }

    // Saves now, for changes made outside the options menu.
    public void SaveExternalSettings()
    {
        CelesteModModule.Instance.SaveSettings();
    }

    public static string NormalizeName(string name)
        => (name ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');

    public static string NormalizeAvatarSide(string side)
        => side?.Trim().ToLowerInvariant() == "left" ? "left" : "right";

    public static string NormalizeAlignment(string alignment)
        => alignment?.Trim().ToLowerInvariant() == "left" ? "left" : "center";
}
