/*
 * Turns a theme definition, the optional system accent and the frosted flag into one fixed set of
 * shared brushes, and derives the strip inks, selected-tab ground, state dots and limit-bar
 * colours from them with WCAG contrast arithmetic. Apply writes every derived colour, and the
 * constructor runs it once, so each brush has a colour before any control receives it. Because
 * Apply changes only each brush's Color, controls built by the factory methods follow later theme
 * changes without being rebuilt. StyleTabStrip and Accentuate point control resource keys at those
 * same brushes. Agent brushes, decoded images and weakly held tiles are cached so that Apply and
 * RefreshAgentTiles can repaint them later.
 */
namespace Sic.App;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Sic.Core.Appearance;
using Sic.Core.State;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Color = Windows.UI.Color;

// The application's palette, faces and agent marks. A `Color` is not observable, so these brushes
// are repainted in place, never replaced, because a new brush would leave every control already
// holding the old one untouched.
internal sealed class Theme
{
    /// <summary>How translucent the strip reads when frosted.</summary>
    internal const double RailFrost = 0.55;
    /// <summary>The panel's opacity when frosted, a little denser than the strip's.</summary>
    internal const double PanelFrost = 0.72;
    /// <summary>The contrast ratio the selected tab's ground keeps from the strip's ground behind it.</summary>
    internal const double ActiveTabLift = 1.6;
    internal const string PinGlyph = "\uE840";
    internal const string UnpinGlyph = "\uE77A";
    internal const string KeepEvenTip = "Every pane the same share of the tab, kept so through splits and closes; dragging a divider turns it off";

    // Replaced by Apply when the theme changes.
    internal ThemeDefinition Definition { get; private set; }
    /// <summary>
    /// Reads through Definition, so it changes only when Apply swaps the definition.
    /// </summary>
    internal bool Light => Definition.Light;
    /// <summary>Whether the strip and the panel are drawn translucent.</summary>
    internal bool Frosted { get; set; }
    /// <summary>The strip's ground composited over the base, before frost thins it.</summary>
    internal Windows.UI.Color StripSurface { get; private set; }
    /// <summary>The hairline along the selected tab's edge, in the strip's ink.</summary>
    internal Windows.UI.Color ActiveTabEdge { get; private set; }
    /// <summary>Whether the strip ground is dark: decides which way the state dots are pushed.</summary>
    internal bool StripDark { get; private set; }
    /// <summary>
    /// Every brush from here down starts transparent and gets its first real colour when the
    /// constructor calls Apply; after that, only its Color is ever written.
    /// </summary>
    internal SolidColorBrush Base { get; } = new(Colors.Transparent);
    internal SolidColorBrush Rail { get; } = new(Colors.Transparent);
    internal SolidColorBrush RailText { get; } = new(Colors.Transparent);
    internal SolidColorBrush Panel { get; } = new(Colors.Transparent);
    internal SolidColorBrush Layer { get; } = new(Colors.Transparent);
    internal SolidColorBrush Hover { get; } = new(Colors.Transparent);
    internal SolidColorBrush Pressed { get; } = new(Colors.Transparent);
    internal SolidColorBrush Stroke { get; } = new(Colors.Transparent);
    internal SolidColorBrush StrokeStrong { get; } = new(Colors.Transparent);
    internal SolidColorBrush Text { get; } = new(Colors.Transparent);
    internal SolidColorBrush TextSecondary { get; } = new(Colors.Transparent);
    internal SolidColorBrush TextTertiary { get; } = new(Colors.Transparent);
    internal SolidColorBrush Accent { get; } = new(Colors.Transparent);
    /// <summary>The ink for text on accented controls.</summary>
    internal SolidColorBrush AccentText { get; } = new(Colors.Transparent);
    /// <summary>The accent's soft tint.</summary>
    internal SolidColorBrush AccentSoft { get; } = new(Colors.Transparent);
    /// <summary>The accent a step toward white on light themes and black on dark ones, for an accented button under the pointer.</summary>
    internal SolidColorBrush AccentHover { get; } = new(Colors.Transparent);
    /// <summary>The accent a step further still, for one under the press.</summary>
    internal SolidColorBrush AccentPressed { get; } = new(Colors.Transparent);
    /// <summary>The accent chrome puts on the strip, lifted until it holds 3:1 against the strip's ground.</summary>
    internal SolidColorBrush RailAccent { get; } = new(Colors.Transparent);
    internal SolidColorBrush Success { get; } = new(Colors.Transparent);
    internal SolidColorBrush Warning { get; } = new(Colors.Transparent);
    /// <summary>
    /// These dot fills are never parsed from the definition: Apply derives them from Success,
    /// Warning and Danger, pushed by StripDark.
    /// </summary>
    internal SolidColorBrush SuccessDot { get; } = new(Colors.Transparent);
    internal SolidColorBrush WarningDot { get; } = new(Colors.Transparent);
    internal SolidColorBrush DangerDot { get; } = new(Colors.Transparent);
    internal SolidColorBrush Danger { get; } = new(Colors.Transparent);
    internal SolidColorBrush Neutral { get; } = new(Colors.Transparent);
    /// <summary>The ink the limit bars are drawn from.</summary>
    internal SolidColorBrush BarInk { get; } = new(Colors.Transparent);
    /// <summary>
    /// These three are parsed from what LimitColors.For returns, while the track, unknown and
    /// divider brushes below are BarInk at 20%, 45% and 22% opacity.
    /// </summary>
    internal SolidColorBrush LimitOnPace { get; } = new(Colors.Transparent);
    internal SolidColorBrush LimitAhead { get; } = new(Colors.Transparent);
    internal SolidColorBrush LimitNear { get; } = new(Colors.Transparent);
    internal SolidColorBrush LimitTrack { get; } = new(Colors.Transparent);
    internal SolidColorBrush LimitUnknown { get; } = new(Colors.Transparent);
    internal SolidColorBrush LimitDivider { get; } = new(Colors.Transparent);
    /// <summary>
    /// Painted from the definition's terminal background; SelectedTab is derived from it.
    /// </summary>
    internal SolidColorBrush Terminal { get; } = new(Colors.Transparent);
    /// <summary>A transparent brush for controls that draw no ground of their own.</summary>
    internal SolidColorBrush Transparent { get; } = new(Colors.Transparent);
    /// <summary>The ink the strip draws in: the theme's text where it reads on the strip's ground, otherwise the rail's, lifted to 4.5:1.</summary>
    internal SolidColorBrush StripText { get; } = new(Colors.Transparent);
    /// <summary>
    /// Chosen by Readable alone, so unlike StripText it is never lifted to a minimum ratio.
    /// </summary>
    internal SolidColorBrush StripTextSecondary { get; } = new(Colors.Transparent);
    /// <summary>
    /// This and the next three are StripText at fixed opacities, set at the end of Apply.
    /// </summary>
    internal SolidColorBrush StripDisabled { get; } = new(Colors.Transparent);
    internal SolidColorBrush StripHover { get; } = new(Colors.Transparent);
    internal SolidColorBrush StripPressed { get; } = new(Colors.Transparent);
    internal SolidColorBrush StripStroke { get; } = new(Colors.Transparent);
    /// <summary>The selected tab's ground: the layer over the terminal's ground, pushed until it stands apart from the strip's ground.</summary>
    internal SolidColorBrush SelectedTab { get; } = new(Colors.Transparent);
    /// <summary>
    /// Holds the Segoe default only until the constructor's Apply call replaces it from the
    /// definition.
    /// </summary>
    internal FontFamily Display { get; private set; } = new("Segoe UI Variable Display");

    /// <summary>
    /// Apply also assigns Definition; the caches are still empty here, so Apply's agent loops do
    /// nothing on this first pass.
    /// </summary>
    internal Theme(ThemeDefinition definition)
    {
        Definition = definition;
        Apply(definition);
    }

    /// <summary>
    /// The order of the steps matters: the accent is resolved first, the parsed brushes are filled
    /// next, the strip's ground is measured before frost rewrites Rail, and the strip inks come
    /// last because they depend on Accent, Text and StripSurface. A colour string that fails Parse
    /// throws out of here, leaving the brushes painted so far changed and the rest as they were.
    /// </summary>
    internal void Apply(ThemeDefinition definition)
    {
        Definition = definition;
        var accent = definition.Accent;
        var accentSoft = definition.AccentSoft;
        // When the system accent can't be read, the theme's own Accent and AccentSoft stay in use.
        if (definition.SystemAccent && TryReadSystemAccent(definition.Light, out var systemAccent))
        {
            accent = systemAccent;
            // TryReadSystemAccent returns six hex digits, so appending two more gives an RRGGBBAA
            // tint: alpha 0x26 (38 of 255) on light themes and 0x33 (51 of 255) on dark ones.
            accentSoft = systemAccent + (definition.Light ? "26" : "33");
        }

        Base.Color = Parse(definition.Base);
        Rail.Color = Parse(definition.Rail);
        RailText.Color = Parse(definition.RailText);
        Panel.Color = Parse(definition.Panel);
        Layer.Color = Parse(definition.Layer);
        Hover.Color = Parse(definition.Hover);
        Pressed.Color = Parse(definition.Pressed);
        Stroke.Color = Parse(definition.Stroke);
        StrokeStrong.Color = Parse(definition.StrokeStrong);
        Text.Color = Parse(definition.Text);
        TextSecondary.Color = Parse(definition.TextSecondary);
        TextTertiary.Color = Parse(definition.TextTertiary);
        Accent.Color = Parse(accent);
        AccentText.Color = Parse(definition.AccentText);
        AccentSoft.Color = Parse(accentSoft);
        // Blend keeps Accent's alpha. For example, a red channel of 32 on a light theme becomes 32
        // + (255 − 32) × 0.10 = 54.3, which rounds to 54; AccentPressed uses twice the step.
        AccentHover.Color = Blend(Accent.Color, definition.Light ? Colors.White : Colors.Black, 0.10);
        AccentPressed.Color = Blend(Accent.Color, definition.Light ? Colors.White : Colors.Black, 0.20);
        Success.Color = Parse(definition.Success);
        Warning.Color = Parse(definition.Warning);
        Danger.Color = Parse(definition.Danger);
        Neutral.Color = Parse(definition.Neutral);
        Terminal.Color = Parse(definition.Terminal.Background);

        // Agent hues repaint in place, like every other color here, so both brush caches survive.
        foreach (var (id, brush) in _agents)
        {
            brush.Color = Parse(definition.AgentHue(id));
        }
        foreach (var (id, brush) in _agentFills)
        {
            brush.Color = Parse(definition.AgentFill(id));
        }

        // The strip's ground is measured before frost thins the rail and the panel.
        StripSurface = Over(Rail.Color, Base.Color);
        // Luminance 0.4 is the dark/pale cut used again by the Vivid overload that takes a surface
        // and by the white fallback in Separate.
        StripDark = Luminance(StripSurface) < 0.4;
        // Frosted is read only here, so a change to it shows after the next Apply call. Unfrosted,
        // Rail and Panel keep their parsed colours.
        if (Frosted)
        {
            Rail.Color = WithAlpha(StripSurface, RailFrost);
            // The panel is first composited over Base so its own alpha is folded in, then given
            // opacity 0.72 (alpha byte 184); the rail gets 0.55 (byte 140).
            Panel.Color = WithAlpha(Over(Panel.Color, Base.Color), PanelFrost);
        }
        // Dot fills are pushed by the strip's ground, so they stay vivid on dark and pale grounds alike.
        SuccessDot.Color = Vivid(Success.Color, StripDark);
        WarningDot.Color = Vivid(Warning.Color, StripDark);
        DangerDot.Color = Vivid(Danger.Color, StripDark);

        var limitColors = LimitColors.For(definition);
        BarInk.Color = Parse(limitColors.Ink);
        LimitOnPace.Color = Parse(limitColors.OnPace);
        LimitAhead.Color = Parse(limitColors.Ahead);
        LimitNear.Color = Parse(limitColors.Near);
        // WithAlpha replaces BarInk's alpha rather than multiplying it, so 0.20 gives byte 51
        // whatever BarInk's own alpha was.
        LimitTrack.Color = WithAlpha(BarInk.Color, 0.20);
        LimitUnknown.Color = WithAlpha(BarInk.Color, 0.45);
        LimitDivider.Color = WithAlpha(BarInk.Color, 0.22);
        // The accent of the definition ThemeCatalog.Toggle returns is resolved the same way as
        // this theme's, including the system accent for that definition's Light value.
        var reading = ThemeCatalog.Toggle(definition);
        var continued = Parse(reading.SystemAccent && TryReadSystemAccent(reading.Light, out var readingAccent) ? readingAccent : reading.Accent);
        // Of this theme's accent and the other one, whichever contrasts more with the strip's
        // ground is kept, then Legible lifts it toward white or black until it holds 3:1.
        RailAccent.Color = Legible(Contrast(Accent.Color, StripSurface) >= Contrast(continued, StripSurface)
            ? Accent.Color : continued, StripSurface, 3);
        // Readable chooses between the theme's text and the rail's text; Legible then guarantees
        // 4.5:1 against the composited strip ground, even if neither choice reached it.
        StripText.Color = Legible(Readable(StripSurface, Text.Color, RailText.Color), StripSurface, 4.5);
        StripTextSecondary.Color = Readable(StripSurface, TextSecondary.Color, RailText.Color);
        // These inks are StripText at 36%, 9%, 6%, 14% and 20% opacity (bytes 92, 23, 15, 36 and
        // 51), so hover and stroke shades follow the strip's ink, whether light or dark.
        StripDisabled.Color = WithAlpha(StripText.Color, 0.36);
        StripHover.Color = WithAlpha(StripText.Color, 0.09);
        StripPressed.Color = WithAlpha(StripText.Color, 0.06);
        StripStroke.Color = WithAlpha(StripText.Color, 0.14);
        ActiveTabEdge = WithAlpha(StripText.Color, 0.20);
        // The selected tab overlaps the pane, so its ground starts from the terminal's and is then pushed
        // away from the strip's ground behind it.
        SelectedTab.Color = Separate(Over(Layer.Color, Terminal.Color), StripSurface, ActiveTabLift);
        // The two bundled faces reuse their static families; any other name builds a new
        // FontFamily on every Apply.
        Display = definition.DisplayFont switch
        {
            "Sora" => Sora,
            "Azeret Mono" => AzeretMono,
            var name => new FontFamily(name),
        };
    }

    /// <summary>Points the tab view's strip resources at the strip's inks.</summary>
    internal void StyleTabStrip(ResourceDictionary resources)
    {
        // Every key takes a strip-derived ink except the selected tab's close button, which takes
        // the theme's TextSecondary because that tab sits on SelectedTab rather than on the strip.
        foreach (var (key, brush) in new Dictionary<string, Brush>
        {
            ["TabViewItemHeaderCloseButtonForeground"] = StripTextSecondary,
            ["TabViewItemHeaderPointerOverCloseButtonForeground"] = StripText,
            ["TabViewItemHeaderPressedCloseButtonForeground"] = StripText,
            ["TabViewItemHeaderSelectedCloseButtonForeground"] = TextSecondary,
            ["TabViewItemSeparator"] = StripStroke,
            ["TabViewButtonForeground"] = StripText,
            ["TabViewButtonForegroundPointerOver"] = StripText,
            ["TabViewButtonForegroundPressed"] = StripText,
            ["TabViewButtonForegroundDisabled"] = StripDisabled,
            ["TabViewButtonBackgroundPointerOver"] = StripHover,
            ["TabViewButtonBackgroundPressed"] = StripPressed,
            ["TabViewScrollButtonForeground"] = StripText,
            ["TabViewScrollButtonForegroundPointerOver"] = StripText,
            ["TabViewScrollButtonForegroundPressed"] = StripText,
            ["TabViewScrollButtonForegroundDisabled"] = StripDisabled,
            ["TabViewScrollButtonBackgroundPointerOver"] = StripHover,
            ["TabViewScrollButtonBackgroundPressed"] = StripPressed,
        })
        {
            // Override writes each key into the dictionary and into its Default, Dark and Light
            // theme dictionaries, so the lookup finds the strip ink under whichever scheme is
            // active.
            Override(resources, key, brush);
        }
    }

    /// <summary>Swaps the theme's own <see cref="Accent"/>, its hover and pressed steps, and <see cref="AccentText"/> in for the system's
    /// accent resources: accent buttons, selection indicators, the selector bar's pill, focused text borders and checked radio buttons.</summary>
    internal void Accentuate(ResourceDictionary resources)
    {
        // The accent-button borders are set to the transparent brush, so accented buttons draw no
        // edge. The hover and pressed keys take AccentHover and AccentPressed, so they repaint
        // with Accent on each Apply.
        foreach (var (key, brush) in new Dictionary<string, Brush>
        {
            ["AccentButtonBackground"] = Accent,
            ["AccentButtonBackgroundPointerOver"] = AccentHover,
            ["AccentButtonBackgroundPressed"] = AccentPressed,
            ["AccentButtonBorderBrush"] = Transparent,
            ["AccentButtonBorderBrushPointerOver"] = Transparent,
            ["AccentButtonBorderBrushPressed"] = Transparent,
            ["AccentButtonForeground"] = AccentText,
            ["AccentButtonForegroundPointerOver"] = AccentText,
            ["AccentButtonForegroundPressed"] = AccentText,
            ["ListViewItemSelectionIndicatorBrush"] = Accent,
            ["ListViewItemSelectionIndicatorPointerOverBrush"] = AccentHover,
            ["ListViewItemSelectionIndicatorPressedBrush"] = AccentPressed,
            ["SelectorBarItemPillFill"] = Accent,
            ["TextControlBorderBrushFocused"] = Accent,
            ["RadioButtonOuterEllipseCheckedStroke"] = Accent,
            ["RadioButtonOuterEllipseCheckedStrokePointerOver"] = AccentHover,
            ["RadioButtonOuterEllipseCheckedStrokePressed"] = AccentPressed,
            ["RadioButtonOuterEllipseCheckedFill"] = Accent,
            ["RadioButtonOuterEllipseCheckedFillPointerOver"] = AccentHover,
            ["RadioButtonOuterEllipseCheckedFillPressed"] = AccentPressed,
            ["AccentFillColorDefaultBrush"] = Accent,
            ["AccentFillColorSecondaryBrush"] = AccentHover,
            ["AccentFillColorTertiaryBrush"] = AccentPressed,
            ["SystemControlHighlightAccentBrush"] = Accent,
            ["AccentTextFillColorPrimaryBrush"] = Accent,
            ["TextOnAccentFillColorPrimaryBrush"] = AccentText,
        }) Override(resources, key, brush);
    }

    /// <summary>Sets <paramref name="key"/> on the dictionary itself and under each of the <c>"Default"</c>, <c>"Dark"</c> and <c>"Light"</c>
    /// theme dictionaries, creating a missing scheme's dictionary rather than assuming one already exists.</summary>
    internal static void Override(ResourceDictionary resources, string key, object value)
    {
        // Writing the root as well as the three scheme dictionaries means the key is found whether
        // the lookup reaches the root or a theme dictionary first.
        resources[key] = value;
        foreach (var scheme in new[] { "Default", "Dark", "Light" })
        {
            // A scheme entry that is missing, or present but not a ResourceDictionary, is replaced
            // by a new empty dictionary before the key is written.
            if (!resources.ThemeDictionaries.TryGetValue(scheme, out var dictionary)
                || dictionary is not ResourceDictionary resolved)
            {
                resources.ThemeDictionaries[scheme] = resolved = new ResourceDictionary();
            }
            resolved[key] = value;
        }
    }

    /// <summary>Reads the operating system's accent as hex, a darker shade for a light theme and a lighter one for a dark theme.</summary>
    private static bool TryReadSystemAccent(bool light, out string hex)
    {
        try
        {
            var settings = new UISettings();
            // AccentDark1 is requested for light themes and AccentLight2 for dark ones, so the
            // accent shifts toward contrast with the theme's ground.
            var color = settings.GetColorValue(light ? UIColorType.AccentDark1 : UIColorType.AccentLight2);
            // Uppercase RRGGBB with no alpha, which lets Apply append an alpha byte and still pass
            // Parse.
            hex = $"{color.R:X2}{color.G:X2}{color.B:X2}";
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except running out of memory is reported as false, and Apply falls back
            // to the definition's accent.
            hex = "";
            return false;
        }
    }

    /// <summary>Parses <c>RRGGBB</c> or <c>RRGGBBAA</c> hex.</summary>
    internal static Color Parse(string hex)
    {
        // The string is checked by ThemeCatalog.IsHex before any digits are read, so a bad value
        // becomes an ArgumentException that names the string.
        if (!ThemeCatalog.IsHex(hex, true))
        {
            throw new ArgumentException($"Theme colors must be RRGGBB or RRGGBBAA: {hex}", nameof(hex));
        }
        // The alpha comes from the last two digits when there are eight, otherwise it is 255:
        // "FF8000" gives A 255, R 255, G 128, B 0, while "FF800080" gives the same hue at alpha
        // 128.
        return Color.FromArgb(
            hex.Length == 8 ? Convert.ToByte(hex[6..], 16) : (byte)255,
            Convert.ToByte(hex[..2], 16), Convert.ToByte(hex[2..4], 16), Convert.ToByte(hex[4..6], 16));
    }

    /// <summary>
    /// This is linear per-channel interpolation in sRGB bytes that keeps the first colour's alpha;
    /// amount 0 returns the colour and amount 1 returns the target's channels.
    /// </summary>
    internal static Color Blend(Color color, Color toward, double amount)
        => Color.FromArgb(color.A,
            (byte)Math.Round(color.R + (toward.R - color.R) * amount),
            (byte)Math.Round(color.G + (toward.G - color.G) * amount),
            (byte)Math.Round(color.B + (toward.B - color.B) * amount));

    /// <summary>
    /// Only the alpha changes and the RGB is kept; for example, opacity 0.36 gives 255 × 0.36 =
    /// 91.8, which rounds to 92.
    /// </summary>
    internal static Color WithAlpha(Color color, double opacity)
        => Color.FromArgb((byte)Math.Round(255 * opacity), color.R, color.G, color.B);

    /// <summary>Composites <paramref name="top"/> over an opaque <paramref name="bottom"/>.</summary>
    internal static Color Over(Color top, Color bottom)
        => Blend(Color.FromArgb(255, bottom.R, bottom.G, bottom.B),
            Color.FromArgb(255, top.R, top.G, top.B), top.A / 255.0);

    /// <summary>A state color pushed to stay vivid on the given surface.</summary>
    internal static Color Vivid(Color color, Color surface) => Vivid(color, Luminance(surface) < 0.4);

    /// <summary>A state color pushed to stay vivid on a dark or a pale ground, always opaque.</summary>
    internal static Color Vivid(Color color, bool onDark)
    {
        // The push itself is computed in StateDots.Vivid; only the result's alpha is fixed here,
        // at 255.
        var (red, green, blue) = StateDots.Vivid(color.R, color.G, color.B, onDark);
        return Color.FromArgb(255, red, green, blue);
    }

    /// <summary>WCAG 2.x relative luminance, 0 (black) to 1 (white).</summary>
    internal static double Luminance(Color color)
    {
        // This is the sRGB transfer curve: values at or below 0.04045 are scaled linearly, and
        // brighter ones follow the 2.4 power segment.
        static double Channel(byte value)
        {
            var channel = value / 255.0;
            return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }
        // Alpha is ignored here, so a translucent colour must be composited with Over before it is
        // measured.
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    /// <summary>WCAG 2.x contrast ratio of <paramref name="ink"/> composited over <paramref name="surface"/>, 1 (identical) to 21 (black on white).</summary>
    internal static double Contrast(Color ink, Color surface)
    {
        // The ink is composited over the surface first, so a translucent ink is measured as it
        // appears. Black on white gives (1 + 0.05) / (0 + 0.05) = 21.
        var line = Luminance(Over(ink, surface));
        var ground = Luminance(surface);
        return (Math.Max(line, ground) + 0.05) / (Math.Min(line, ground) + 0.05);
    }

    /// <summary>Pushes <paramref name="surface"/> away from <paramref name="from"/> until the two hold <paramref name="ratio"/>: toward white when the surface
    /// is the lighter, toward black otherwise, trying white instead when darkening falls short against a dark ground.</summary>
    internal static Color Separate(Color surface, Color from, double ratio)
    {
        // Equal luminance counts as lighter, so a tie is pushed toward white.
        var toward = Luminance(surface) >= Luminance(from) ? Colors.White : Colors.Black;
        var separated = Move(surface, from, ratio, toward);
        // The white retry runs only when darkening falls short against a dark ground (luminance
        // below 0.4), and its result replaces the dark one only if it contrasts more.
        if (toward == Colors.Black && Contrast(separated, from) < ratio && Luminance(from) < 0.4)
        {
            var reversed = Move(surface, from, ratio, Colors.White);
            if (Contrast(reversed, from) > Contrast(separated, from))
            {
                separated = reversed;
            }
        }
        return separated;
    }

    /// <summary>Blends <paramref name="surface"/> toward <paramref name="toward"/> in small steps, at most 30% of the way, until it holds
    /// <paramref name="ratio"/> against <paramref name="from"/>.</summary>
    private static Color Move(Color surface, Color from, double ratio, Color toward)
    {
        // The loop tests the current colour before each step, so a surface that already holds the
        // ratio comes back unchanged. Each step re-blends from the original surface at the next
        // one-percent amount, and when the cap is reached the last blend is returned even if the
        // ratio is still short.
        var separated = surface;
        for (var candidate = 0.01;
            Contrast(separated, from) < ratio && candidate <= 0.3;
            separated = Blend(surface, toward, candidate), candidate += 0.01)
        {
        }
        return separated;
    }

    /// <summary>The preferred ink where it reaches 4.5:1 on the surface or reads at least as well as the fallback, otherwise the fallback.</summary>
    internal static Color Readable(Color surface, Color preferred, Color fallback)
        => Contrast(preferred, surface) >= 4.5 || Contrast(preferred, surface) >= Contrast(fallback, surface) ? preferred : fallback;

    /// <summary>The ink itself where it holds <paramref name="ratio"/> against the surface, otherwise the ink blended toward the surface's pole
    /// until it does.</summary>
    internal static Color Legible(Color ink, Color surface, double ratio)
    {
        // The ink is composited first so the blend runs from an opaque colour; the pole is
        // whichever of white and black Ink finds reads better on the surface.
        var over = Over(ink, surface);
        var pole = Ink(surface);
        var lifted = over;
        for (var candidate = 0.02; Contrast(lifted, surface) < ratio && candidate <= 1; candidate += 0.02)
        {
            lifted = Blend(over, pole, candidate);
        }
        // An ink that already holds the ratio is returned as given, alpha included. Otherwise the
        // opaque lifted blend is returned, which after the 2% steps may be the pole itself.
        return Contrast(ink, surface) >= ratio ? ink : lifted;
    }

    /// <summary>Whichever of white and black reads better on the surface.</summary>
    internal static Color Ink(Color surface)
        => Contrast(Colors.White, surface) >= Contrast(Colors.Black, surface) ? Colors.White : Colors.Black;

    /// <summary>
    /// Each call makes a new, unshared brush, so Apply never repaints it; the plate and shell-art
    /// brushes built this way keep their colours across theme changes.
    /// </summary>
    internal static SolidColorBrush Brush(string hex) => new(Parse(hex));

    /// <summary>A color's <c>#rrggbb</c>.</summary>
    internal static string Hex(Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}";

    /// <summary>
    /// Keys ignore case, so "Claude" and "claude" share one brush. Apply repaints every brush in
    /// this cache and in the fills cache.
    /// </summary>
    private readonly Dictionary<string, SolidColorBrush> _agents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Tile fills, keyed alongside the marks.</summary>
    private readonly Dictionary<string, SolidColorBrush> _agentFills = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the art file's path rather than the agent id, so two sizes that resolve to the same
    /// file share one decode.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _agentImages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Created on first request from the current definition and cached, so later Apply calls
    /// repaint the same instance that controls already hold.
    /// </summary>
    internal SolidColorBrush Agent(string id)
    {
        if (!_agents.TryGetValue(id, out var brush))
        {
            _agents[id] = brush = Brush(Definition.AgentHue(id));
        }
        return brush;
    }

    /// <summary>The tile behind an entry's mark.</summary>
    internal SolidColorBrush AgentFill(string id)
    {
        if (!_agentFills.TryGetValue(id, out var brush))
        {
            _agentFills[id] = brush = Brush(Definition.AgentFill(id));
        }
        return brush;
    }

    /// <summary>
    /// The match is exact and case-sensitive; every id not listed, including "shell" and any
    /// unknown id, is named "PowerShell".
    /// </summary>
    internal static string AgentName(string id) => id switch
    {
        "hermes" => "Hermes",
        "claude" => "Claude Code",
        "codex" => "Codex",
        "opencode" => "OpenCode",
        _ => "PowerShell",
    };

    /// <summary>The cache of cut-out brand art the tiles paint.</summary>
    internal AgentIconCache AgentIcons { get; set; }

    /// <summary>The cut-out image at <paramref name="size"/>, decoded once per file; null for the shell or where there is no art.</summary>
    internal ImageSource AgentImage(string id, double size = 24)
    {
        // The shell never gets brand art, and an unset AgentIcons or a null frame path also yields
        // null, which PaintAgentTile treats as no art.
        if (id == "shell" || AgentIcons?.FramePath(id, size) is not { } path)
        {
            return null;
        }

        // IgnoreImageCache makes a new BitmapImage read the file again rather than reuse an
        // earlier decode, which RefreshAgentTiles relies on after it drops a path from this cache.
        return _agentImages.TryGetValue(path, out var image)
            ? image
            : _agentImages[path] = new BitmapImage
            {
                CreateOptions = BitmapCreateOptions.IgnoreImageCache,
                UriSource = new Uri(path),
            };
    }

    /// <summary>Every tile handed out, to repaint when its art changes — weakly held, so a detached tile can be collected.</summary>
    private readonly List<(string Id, double Size, WeakReference<Border> Tile)> _agentTiles = new();
    /// <summary>
    /// The list length at which the next dead-reference sweep runs.
    /// </summary>
    private int _sweepTilesAt = 1024;

    /// <summary>The mark for an entry: its brand art where there is any, the composed terminal for the shell, otherwise its letter on the agent's fill.</summary>
    internal Border AgentTile(string id, double size = 24)
    {
        var tile = new Border { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // The tile is painted before it is recorded, so a tile is never listed without content.
        PaintAgentTile(tile, id, size);
        // Dead references are swept once the list doubles, keeping the sweep amortized.
        if (_agentTiles.Count >= _sweepTilesAt)
        {
            // For example, at 1024 entries with 300 still alive, 300 remain and the next sweep
            // stays at 1024 because of the floor; with 700 alive it moves to 1400.
            _agentTiles.RemoveAll(entry => !entry.Tile.TryGetTarget(out _));
            _sweepTilesAt = Math.Max(1024, _agentTiles.Count * 2);
        }
        _agentTiles.Add((id, size, new WeakReference<Border>(tile)));
        return tile;
    }

    /// <summary>Drops the decodes for these agents and repaints their live tiles, so replaced art reaches them.</summary>
    internal void RefreshAgentTiles(IReadOnlyCollection<string> ids)
    {
        // The keys are copied because entries are removed while iterating. A cached path is
        // dropped when its file name starts with one of the ids followed by a hyphen, ignoring
        // case.
        foreach (var path in _agentImages.Keys.ToArray())
        {
            if (ids.Any(id => Path.GetFileName(path).StartsWith(id + "-", StringComparison.OrdinalIgnoreCase)))
            {
                _agentImages.Remove(path);
            }
        }
        // The sweep runs first so the repaint loop touches only tiles that are still alive, and
        // the list's size stays bounded even without new tiles being created.
        _agentTiles.RemoveAll(entry => !entry.Tile.TryGetTarget(out _));
        foreach (var (id, size, reference) in _agentTiles)
        {
            if (ids.Contains(id) && reference.TryGetTarget(out var tile))
            {
                // Repainting calls AgentImage again, which decodes the file afresh because its old
                // entry was just removed.
                PaintAgentTile(tile, id, size);
            }
        }
    }

    /// <summary>
    /// There are three cases: brand art (on a plate or bare), the composed terminal for "shell", or
    /// the agent's letter on its fill. A repaint replaces Background, CornerRadius and Child.
    /// </summary>
    private void PaintAgentTile(Border tile, string id, double size)
    {
        var brand = AgentImage(id, size);
        // The plate is looked up only when art was found, so the letter and shell cases never
        // consult the icon cache.
        var plate = brand is null ? null : AgentIcons?.CachedSource(id)?.Plate;
        // Only bare art gets square corners. The others round at a fifth of the size with a
        // minimum of 4: 24 gives 4.8 and 16 gives 4.
        tile.CornerRadius = new(brand is null || plate is not null ? Math.Max(4, size / 5) : 0);
        // Bare art gets a null background so its cut-out edges show whatever lies beneath. The
        // fill and letter brushes are the cached, repainted ones, while plate and shell grounds
        // are fixed.
        tile.Background = brand is null ? id == "shell" ? TerminalBody() : AgentFill(id) : plate is null ? null : Brush(plate);

        // Art on a plate is drawn smaller than the tile; art without one fills it.
        var glyphSize = plate is null ? size : Math.Round(size * .76);
        // The letter's size is 58% of the tile with a floor of 9, so a 24-unit tile gets 13.92. It
        // is drawn in the agent's hue on the agent's fill, both of which repaint on Apply.
        tile.Child = brand is not null
            ? new Image { Source = brand, Stretch = Stretch.Uniform, Width = glyphSize, Height = glyphSize,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }
            : id == "shell" ? TerminalArt(size) : new TextBlock
            {
                Text = Sic.Core.Agents.AgentIcons.Letter(id), FontFamily = Display, FontSize = Math.Max(9, size * .58), Foreground = Agent(id), FontWeight = new() { Weight = 700 },
                TextLineBounds = TextLineBounds.Tight, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
    }

    /// <summary>The shell tile's ground: a dark vertical gradient.</summary>
    private static Brush TerminalBody()
        => new LinearGradientBrush
        {
            StartPoint = new(0, 0),
            EndPoint = new(0, 1),
            GradientStops = new GradientStopCollection
            {
                new GradientStop { Color = Parse("2A2A2A"), Offset = 0 },
                new GradientStop { Color = Parse("161616"), Offset = 1 },
            },
        };

    /// <summary>The shell's mark: a title strip above a <c>&gt;</c> prompt and its cursor, inside a faint edge ring.</summary>
    private static Grid TerminalArt(double size)
    {
        static Windows.Foundation.Point At(double x, double y) => new(x, y);
        // At size 24, the radius is 4.8, the strip is round(5.28) = 5 tall, the prompt's centre
        // line is 5 + 19 / 2 = 14.5, and the chevron extends 19 × 0.28 = 5.32 above and below it.
        var radius = Math.Max(4, size / 5);
        var bar = Math.Round(size * .22);      // title strip
        var middle = bar + (size - bar) / 2;    // the prompt is centered below the strip
        var chevron = (size - bar) * .28;       // half the height of the '>' glyph

        // An open two-segment polyline runs from upper left to a point at 46% of the width and
        // back to lower left, forming the chevron; it is left open so the round caps finish both
        // ends.
        var caret = new PathFigure
        {
            StartPoint = At(size * .23, middle - chevron),
            IsClosed = false,
            Segments = new PathSegmentCollection
            {
                new PolyLineSegment { Points = new PointCollection { At(size * .46, middle), At(size * .23, middle + chevron) } },
            },
        };

        // The cursor sits on the chevron's lower tip.
        var prompt = new GeometryGroup
        {
            Children = new GeometryCollection
            {
                new PathGeometry { Figures = new PathFigureCollection { caret } },
                new LineGeometry { StartPoint = At(size * .55, middle + chevron), EndPoint = At(size * .77, middle + chevron) },
            },
        };

        // Children are added bottom to top: the title strip, then the white prompt, then the edge
        // ring drawn over both.
        var header = new Grid { Width = size, Height = size };
        header.Children.Add(new Border { Height = bar, VerticalAlignment = VerticalAlignment.Top,
            Background = Brush("4A4A4A"), CornerRadius = new(radius, radius, 0, 0) });
        // The stroke scales with the tile at 11.5% of its size, with a floor of 1.75; a 24-unit
        // tile gets 2.76.
        header.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = prompt,
            Stroke = new SolidColorBrush(Colors.White),
            StrokeThickness = Math.Max(1.75, size * .115),
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });
        // A one-pixel translucent white ring sharing the tile's radius outlines the mark against
        // the gradient ground.
        header.Children.Add(new Border { BorderBrush = Brush("FFFFFF2E"), BorderThickness = new(1), CornerRadius = new(radius) });
        return header;
    }

    /// <summary>
    /// With no foreground given, none is set, so the glyph keeps whatever foreground it would
    /// otherwise get.
    /// </summary>
    internal static FontIcon Icon(string glyph, double size = 16, Brush foreground = null)
    {
        var icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = size,
            FontFamily = Icons,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (foreground is not null)
        {
            icon.Foreground = foreground;
        }
        return icon;
    }

    /// <summary>
    /// Caption, Tertiary and MonoText share the 12-point centred, ellipsis-trimmed layout and
    /// differ only in face and ink; all of them hold the shared brushes, so they follow theme
    /// changes.
    /// </summary>
    internal TextBlock Caption(string text)
        => new()
        {
            Text = text,
            FontSize = 12,
            FontFamily = Body,
            Foreground = TextSecondary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>The quietest text step, in the theme's tertiary ink.</summary>
    internal TextBlock Tertiary(string text)
        => new()
        {
            Text = text,
            FontSize = 12,
            FontFamily = Body,
            Foreground = TextTertiary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// Weight is a raw OpenType value, with 400 for regular; Heading fixes it at 600.
    /// </summary>
    internal TextBlock BodyText(string text, double size = 14, ushort weight = 400)
        => new()
        {
            Text = text,
            FontSize = size,
            FontFamily = Body,
            Foreground = Text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = new FontWeight { Weight = weight },
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>A heading in the theme's <see cref="Display"/> face at 600.</summary>
    internal TextBlock Heading(string text, double size = 14)
        => new()
        {
            Text = text,
            FontSize = size,
            FontFamily = Display,
            Foreground = Text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = new FontWeight { Weight = 600 },
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// The text is uppercased with the invariant culture and tracked wide. Unlike the other text
    /// styles, it sets no trimming, so a long eyebrow is not cut with an ellipsis.
    /// </summary>
    internal TextBlock Eyebrow(string text)
        => new()
        {
            Text = text.ToUpperInvariant(),
            FontSize = 11,
            FontFamily = Display,
            Foreground = TextSecondary,
            CharacterSpacing = 60,
            FontWeight = new FontWeight { Weight = 600 },
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// Uses the static Mono family, so it ignores the definition's display face.
    /// </summary>
    internal TextBlock MonoText(string text)
        => new()
        {
            Text = text,
            FontSize = 12,
            FontFamily = Mono,
            Foreground = TextSecondary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>An icon glyph in a quiet button, for the title bar and panel toolbars. Without a <paramref name="foreground"/> the glyph
    /// takes <see cref="TextSecondary"/>.</summary>
    internal Button IconButton(string glyph, string tooltip, double size = 32, double glyphSize = 16,
        Brush foreground = null)
        => MarkButton(Icon(glyph, glyphSize, foreground ?? TextSecondary), tooltip, size);

    /// <summary>A quiet square button around an arbitrary mark.</summary>
    internal Button MarkButton(UIElement mark, string tooltip, double size = 32)
    {
        // The square size is set explicitly and the padding cleared, so the mark is centred in the
        // full box with no default inset.
        var button = new Button
        {
            Content = mark,
            Width = size,
            Height = size,
            Padding = new(),
            Background = Transparent,
            BorderThickness = new(0),
            CornerRadius = new(4),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // The tooltip is always attached, even when it is null or empty.
        ToolTipService.SetToolTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// This method is static and sets no colours, so the button keeps the platform's default style
    /// and only picks up the body face.
    /// </summary>
    internal static Button TextButton(string text, string tooltip = null)
    {
        var button = new Button { Content = text, Padding = new(12, 4, 12, 5), MinHeight = 32, FontFamily = Body };
        if (tooltip is not null)
        {
            ToolTipService.SetToolTip(button, tooltip);
        }
        return button;
    }

    /// <summary>
    /// The accent style comes from the application resources, and Accentuate then writes the
    /// theme's accent keys into this button's own resources, so the override reaches this button
    /// and its template without touching the app-wide dictionary.
    /// </summary>
    internal Button PrimaryButton(string text, string tooltip = null)
    {
        var button = TextButton(text, tooltip);
        button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        Accentuate(button.Resources);
        button.FontWeight = new FontWeight { Weight = 600 };
        return button;
    }

    /// <summary>A glyph beside a label, for actions whose glyph alone doesn't say what it does.</summary>
    internal static Button IconTextButton(string glyph, string text, string tooltip = null)
    {
        // The icon is 14 units with an 8-unit gap to the label; the label's face is set on the
        // text block itself because the button's content is a panel.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(Icon(glyph, 14));
        content.Children.Add(new TextBlock { Text = text, FontFamily = Body, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = content, Padding = new(10, 4, 12, 5), MinHeight = 32 };
        if (tooltip is not null)
        {
            ToolTipService.SetToolTip(button, tooltip);
        }
        return button;
    }

    /// <summary>
    /// A plain filled circle, 6 units wide unless a size is given; callers pass the fill, such as
    /// the state dot brushes.
    /// </summary>
    internal static Microsoft.UI.Xaml.Shapes.Ellipse Dot(Brush fill, double size = 6)
        => new() { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A split menu entry with its glyph: the right split uses the glyph as is, the down split the same glyph turned a quarter.</summary>
    internal static MenuFlyoutItem SplitMenuItem(PaneSplit direction)
    {
        // Any direction other than Columns is treated as a split down.
        var right = direction == PaneSplit.Columns;
        var icon = new FontIcon { Glyph = "\uE90D", FontFamily = Icons };
        if (!right)
        {
            // A 90° rotation about the glyph's centre turns the split-right glyph into the
            // split-down one without a second glyph.
            icon.RenderTransform = new RotateTransform { Angle = 90 };
            icon.RenderTransformOrigin = new(.5, .5);
        }
        return new()
        {
            Text = right ? "Split right" : "Split down",
            KeyboardAcceleratorTextOverride = right ? "Alt+Shift+Plus" : "Alt+Shift+Minus",
            Icon = icon,
        };
    }

    /// <summary>
    /// Drawn in the shared Stroke brush, so its colour follows Apply.
    /// </summary>
    internal Border Divider()
        => new() { Height = 1, Background = Stroke, HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// The bundled font is loaded from the app package, with the names after the comma used as
    /// fallbacks if it fails to load; Apply selects this instance when the definition names "Sora",
    /// and likewise for Azeret Mono.
    /// </summary>
    internal static FontFamily Sora { get; } = new("ms-appx:///Assets/fonts/Sora.ttf#Sora, Segoe UI Variable Display");
    internal static FontFamily AzeretMono { get; } = new("ms-appx:///Assets/fonts/AzeretMono.ttf#Azeret Mono, Cascadia Mono, Consolas");
    /// <summary>
    /// Body and Mono are fixed system faces that no theme changes; only Display follows the
    /// definition.
    /// </summary>
    internal static FontFamily Body { get; } = new("Segoe UI Variable Text");
    internal static FontFamily Mono { get; } = new("Cascadia Mono, Consolas");
    internal static FontFamily Icons { get; } = new("Segoe Fluent Icons");
}
