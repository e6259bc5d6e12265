using Godot;

namespace Sword;

/// <summary>
/// The "SWORD" wordmark in a blocky 5x7 pixel font, one grid cell of
/// transparent margin around the letters. Drawn at a whole pixel scale so the
/// pixels stay crisp.
/// </summary>
public static class PixelLogo
{
    static readonly string[][] Glyphs =
    {
        new[] { ".####", "#....", "#....", ".###.", "....#", "....#", "####." }, // S
        new[] { "#...#", "#...#", "#...#", "#.#.#", "#.#.#", "##.##", "#...#" }, // W
        new[] { ".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###." }, // O
        new[] { "####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#" }, // R
        new[] { "####.", "#...#", "#...#", "#...#", "#...#", "#...#", "####." }, // D
    };

    const int GlyphWidth = 5, GlyphHeight = 7, Gap = 1, Margin = 1;

    /// <summary>Width of the mark in grid cells.</summary>
    public const int GridWidth = 2 * Margin + 5 * GlyphWidth + 4 * Gap;
    /// <summary>Height of the mark in grid cells.</summary>
    public const int GridHeight = 2 * Margin + GlyphHeight;

    static readonly Color Ink = new(0.96f, 0.90f, 0.74f);

    /// <summary>The largest whole pixel scale at which the mark fits the box, at least 1.</summary>
    public static int ScaleFor(int maxWidth, int maxHeight) =>
        Mathf.Max(1, Mathf.Min(maxWidth / GridWidth, maxHeight / GridHeight));

    public static Image Create(int scale)
    {
        var img = Image.CreateEmpty(GridWidth * scale, GridHeight * scale, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));
        for (int g = 0; g < Glyphs.Length; g++)
            for (int row = 0; row < GlyphHeight; row++)
                for (int col = 0; col < GlyphWidth; col++)
                    if (Glyphs[g][row][col] == '#')
                    {
                        int x = Margin + g * (GlyphWidth + Gap) + col, y = Margin + row;
                        img.FillRect(new Rect2I(x * scale, y * scale, scale, scale), Ink);
                    }
        return img;
    }
}
