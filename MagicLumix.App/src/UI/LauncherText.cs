/*
 * Shared colours and a font list for the UI, plus a control that draws uppercase text as 5 by 7
 * pixel glyphs. LauncherText uppercases its text and measures 6 units per character, five lit
 * columns plus one gap, by 7 units tall, each unit being scale device-independent pixels. Render
 * looks each character up in Characters, takes the glyph rows at the same index and fills one
 * square per set bit. A character outside the set leaves a blank cell of the same width, so the
 * measured size still holds.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;

namespace MagicLumix.App.UI;

internal static class Palette
{
    public static readonly Color BackgroundColor = Color.FromRgb(16, 16, 20);
    public static readonly IBrush Background = new SolidColorBrush(BackgroundColor);
    public static readonly IBrush Foreground = new SolidColorBrush(Color.FromRgb(244, 244, 244));
    public static readonly IBrush Dim = new SolidColorBrush(Color.FromRgb(160, 160, 176));
    public static readonly Color SelectionColor = Color.FromRgb(56, 56, 62);
    public static readonly IBrush Selection = new SolidColorBrush(SelectionColor);
    /// <summary>
    /// Alpha 89 of 255 makes this panel fill about 35 percent opaque over whatever lies behind it.
    /// </summary>
    public static readonly IBrush Panel = new SolidColorBrush(Color.FromArgb(89, 56, 56, 62));
    public static readonly IBrush Pink = new SolidColorBrush(Color.FromRgb(255, 79, 163));
    public static readonly IBrush Purple = new SolidColorBrush(Color.FromRgb(80, 80, 232));
    public static readonly IBrush Red = new SolidColorBrush(Color.FromRgb(255, 59, 48));
    public static readonly IBrush Link = new SolidColorBrush(Color.FromRgb(77, 166, 255));
    public static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(51, 255, 102));
    /// <summary>
    /// Alpha 166 of 255 gives a green about 65 percent opaque.
    /// </summary>
    public static readonly IBrush GreenDim = new SolidColorBrush(Color.FromArgb(166, 51, 255, 102));
    public static readonly IBrush InfoBlue = new SolidColorBrush(Color.FromRgb(22, 34, 104));
    /// <summary>
    /// The names are tried in order until an installed font matches.
    /// </summary>
    public static readonly FontFamily Mono = new("Consolas, Cascadia Mono, Menlo, monospace");
}

internal sealed class LauncherText : Control
{
    /// <summary>
    /// A character's position here is its index into Glyphs, so both must keep the same order and
    /// length: 47 characters and 47 glyphs.
    /// </summary>
    private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.:_-%/'()+,";
    private readonly string letters;
    private readonly double scale;
    private readonly IBrush brush;
    /// <summary>
    /// Each glyph is seven rows from top to bottom, and each row uses the low five bits, with bit 4
    /// as the leftmost column.
    /// </summary>
    private static readonly byte[][] Glyphs =
    [
        [0b01110,0b10001,0b10001,0b11111,0b10001,0b10001,0b10001],[0b11110,0b10001,0b10001,0b11110,0b10001,0b10001,0b11110],
        [0b01110,0b10001,0b10000,0b10000,0b10000,0b10001,0b01110],[0b11110,0b10001,0b10001,0b10001,0b10001,0b10001,0b11110],
        [0b11111,0b10000,0b10000,0b11110,0b10000,0b10000,0b11111],[0b11111,0b10000,0b10000,0b11110,0b10000,0b10000,0b10000],
        [0b01110,0b10001,0b10000,0b10111,0b10001,0b10001,0b01110],[0b10001,0b10001,0b10001,0b11111,0b10001,0b10001,0b10001],
        [0b01110,0b00100,0b00100,0b00100,0b00100,0b00100,0b01110],[0b00111,0b00010,0b00010,0b00010,0b00010,0b10010,0b01100],
        [0b10001,0b10010,0b10100,0b11000,0b10100,0b10010,0b10001],[0b10000,0b10000,0b10000,0b10000,0b10000,0b10000,0b11111],
        [0b10001,0b11011,0b10101,0b10101,0b10001,0b10001,0b10001],[0b10001,0b11001,0b10101,0b10011,0b10001,0b10001,0b10001],
        [0b01110,0b10001,0b10001,0b10001,0b10001,0b10001,0b01110],[0b11110,0b10001,0b10001,0b11110,0b10000,0b10000,0b10000],
        [0b01110,0b10001,0b10001,0b10001,0b10101,0b10010,0b01101],[0b11110,0b10001,0b10001,0b11110,0b10100,0b10010,0b10001],
        [0b01111,0b10000,0b10000,0b01110,0b00001,0b00001,0b11110],[0b11111,0b00100,0b00100,0b00100,0b00100,0b00100,0b00100],
        [0b10001,0b10001,0b10001,0b10001,0b10001,0b10001,0b01110],[0b10001,0b10001,0b10001,0b10001,0b10001,0b01010,0b00100],
        [0b10001,0b10001,0b10001,0b10101,0b10101,0b10101,0b01010],[0b10001,0b10001,0b01010,0b00100,0b01010,0b10001,0b10001],
        [0b10001,0b10001,0b01010,0b00100,0b00100,0b00100,0b00100],[0b11111,0b00001,0b00010,0b00100,0b01000,0b10000,0b11111],
        [0b01110,0b10001,0b10011,0b10101,0b11001,0b10001,0b01110],[0b00100,0b01100,0b00100,0b00100,0b00100,0b00100,0b01110],
        [0b01110,0b10001,0b00001,0b00010,0b00100,0b01000,0b11111],[0b11110,0b00001,0b00001,0b01110,0b00001,0b00001,0b11110],
        [0b00010,0b00110,0b01010,0b10010,0b11111,0b00010,0b00010],[0b11111,0b10000,0b10000,0b11110,0b00001,0b00001,0b11110],
        [0b01110,0b10000,0b10000,0b11110,0b10001,0b10001,0b01110],[0b11111,0b00001,0b00010,0b00100,0b01000,0b01000,0b01000],
        [0b01110,0b10001,0b10001,0b01110,0b10001,0b10001,0b01110],[0b01110,0b10001,0b10001,0b01111,0b00001,0b00001,0b01110],
        [0b00000,0b00000,0b00000,0b00000,0b00000,0b01100,0b01100],[0b00000,0b01100,0b01100,0b00000,0b01100,0b01100,0b00000],
        [0b00000,0b00000,0b00000,0b00000,0b00000,0b00000,0b11111],[0b00000,0b00000,0b00000,0b11111,0b00000,0b00000,0b00000],
        [0b11000,0b11001,0b00010,0b00100,0b01000,0b10011,0b00011],[0b00001,0b00001,0b00010,0b00100,0b01000,0b10000,0b10000],
        [0b00100,0b00100,0b01000,0b00000,0b00000,0b00000,0b00000],[0b00010,0b00100,0b01000,0b01000,0b01000,0b00100,0b00010],
        [0b01000,0b00100,0b00010,0b00010,0b00010,0b00100,0b01000],[0b00000,0b00100,0b00100,0b11111,0b00100,0b00100,0b00000],
        [0b00000,0b00000,0b00000,0b00000,0b01100,0b00100,0b01000],
    ];

    public LauncherText(string text, double scale = 2, IBrush? color = null)
    {
        // Characters has no lowercase letters, so text is uppercased first; invariant culture
        // keeps the result the same in every locale, and "Ready" draws as READY.
        letters = text.ToUpperInvariant();
        this.scale = scale;
        brush = color ?? Palette.Foreground;
        // Assistive tools read the text as passed in, not the uppercased copy.
        AutomationProperties.SetName(this, text);
        // Left alignment keeps the control at its measured width instead of stretching it across
        // its parent.
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
    }

    /// <summary>
    /// The trailing gap after the last character is dropped. At scale 2, "SD" measures (2 × 6 − 1)
    /// × 2 = 22 wide and 14 tall; for an empty string, Max keeps the width at 0 instead of −scale.
    /// </summary>
    protected override Avalonia.Size MeasureOverride(Avalonia.Size available)
        => new(Math.Max(0, letters.Length * 6 - 1) * scale, 7 * scale);

    public override void Render(DrawingContext context)
    {
        for (var i = 0; i < letters.Length; i++)
        {
            // IndexOf returns −1 for an unsupported character such as "!", so it is skipped, but
            // its cell still takes space because x positions come from i.
            var index = Characters.IndexOf(letters[i]);
            if (index < 0) continue;
            for (var y = 0; y < 7; y++)
                for (var x = 0; x < 5; x++)
                    if (((Glyphs[index][y] >> (4 - x)) & 1) != 0)
                        context.FillRectangle(brush, new Rect((i * 6 + x) * scale, y * scale, scale, scale));
        }
    }
}
