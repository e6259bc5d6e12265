using System.IO;
using System.Linq;
using Godot;
using StbImageSharp;
using Xunit;

namespace Sword.Tests;

public class PromoTests
{
    /// <summary>
    /// With the default empty name this returns the promo folder itself.
    /// </summary>
    static string Promo(string file = "") => Path.Combine(ProjectSettings.GlobalizePath("res://promo"), file);

    static Game Capture(params string[] args)
    {
        // Because the folder is cleared first, every file checked afterwards comes from this run.
        Clean();
        var g = Game.Fresh(new[] { "res://scenes/PromoCapture.tscn" }.Concat(args).ToArray());
        // If the scene never exits, the loop stops at the frame cap with ExitCode still null, and
        // the exit-code assertion fails.
        for (int i = 0; i < 20000 && g.Tree.ExitCode == null; i++) g.Frames(1);
        return g;
    }

    static void Clean()
    {
        Game.Fresh();
        if (Directory.Exists(Promo())) Directory.Delete(Promo(), true);
    }

    static ImageResult Read(string file) =>
        ImageResult.FromMemory(File.ReadAllBytes(Promo(file)), ColorComponents.RedGreenBlueAlpha);

    static (int, int) Size(string file) { var i = Read(file); return (i.Width, i.Height); }

    /// <summary>
    /// Steps four bytes per RGBA pixel and looks for one that is strongly red, not strongly blue
    /// and fully opaque. For example (255, 180, 40, 255) counts and white (255, 255, 255, 255) does
    /// not. Green is ignored.
    /// </summary>
    static bool HasInk(ImageResult img)
    {
        for (int p = 0; p < img.Data.Length; p += 4)
            if (img.Data[p] > 200 && img.Data[p + 2] < 200 && img.Data[p + 3] == 255) return true;
        return false;
    }

    [Fact]
    public void TheDefaultRunWritesEveryStoreImageAtItsSize()
    {
        var g = Capture();
        Assert.Equal(0, g.Tree.ExitCode);
        Assert.Contains("[Promo] ALL ASSETS WRITTEN", g.Out.ToString());
        foreach (string shot in new[] { "01_plains_clash", "02_plains_thirdperson", "03_castle_duel", "04_castle_kick", "05_plains_duel_female", "06_castle_windup" })
            Assert.Equal((1920, 1080), Size($"screenshot_{shot}.png"));
        foreach (var (file, w, h) in new[] { ("header_capsule_920x430.png", 920, 430), ("library_header_920x430.png", 920, 430),
            ("main_capsule_1232x706.png", 1232, 706), ("small_capsule_462x174.png", 462, 174), ("vertical_capsule_748x896.png", 748, 896),
            ("library_capsule_600x900.png", 600, 900), ("library_hero_3840x1240.png", 3840, 1240), ("proofs/small_capsule_184x69.png", 184, 69),
            ("proofs/small_capsule_120x45.png", 120, 45), ("client_icon_256x256.png", 256, 256), ("community_icon_184x184.jpg", 184, 184) })
            Assert.Equal((w, h), Size(file));
        // Only the logo's width is fixed; its height is not checked.
        Assert.Equal(1280, Size("library_logo_1280w.png").Item1);

        Assert.True(HasInk(Read("header_capsule_920x430.png")));
        Assert.True(HasInk(Read("small_capsule_462x174.png")));
        // The capsules must contain such pixels, and the plain screenshot must contain none.
        Assert.False(HasInk(Read("screenshot_01_plains_clash.png")));
        // Compares the red byte of the top-left pixel: the small capsule's must be under half of
        // the header's.
        Assert.True(Read("small_capsule_462x174.png").Data[0] < Read("header_capsule_920x430.png").Data[0] / 2);
        Assert.Contains("[Promo] icon head at (0, 1.75, 0)", g.Out.ToString());
    }

    [Fact]
    public void TheContactSheetRunWritesTheScaleDiagnosticAndOneSheetPerClip()
    {
        var g = Capture("--contact-sheet");
        Assert.Equal(0, g.Tree.ExitCode);
        Assert.Equal((800, 800), Size("proofs/contact_diag_scale.png"));
        foreach (string clip in new[] { "idle", "run", "attack_up", "attack_down", "block_up", "block_down", "kick", "stun" })
            Assert.Equal((2560, 384), Size($"proofs/contact_{clip}.png"));
    }

    [Fact]
    public void TheRealGameDiagnosticRunsMainAndPrintsThePlayersHeight()
    {
        var g = Capture("--diag-real");
        Assert.Equal(0, g.Tree.ExitCode);
        Assert.True(File.Exists(Promo("proofs/contact_diag_realgame.png")));
        Assert.Contains("[Promo] diag player origin y=0", g.Out.ToString());
    }

    [Fact]
    public void AnImageThatCannotBeWrittenFailsTheRunAfterTheRest()
    {
        Clean();
        // Putting a directory at the logo's path makes writing that file fail.
        Directory.CreateDirectory(Promo("library_logo_1280w.png"));
        var g = Game.Fresh("res://scenes/PromoCapture.tscn");
        for (int i = 0; i < 20000 && g.Tree.ExitCode == null; i++) g.Frames(1);
        // The directory is removed before the assertions, so it is gone even when one of them
        // fails.
        Directory.Delete(Promo("library_logo_1280w.png"));
        Assert.Equal(1, g.Tree.ExitCode);
        Assert.Contains("[Promo] FAILED to write library_logo_1280w.png", g.Out.ToString());
        // The failure is reported last, and the client icon still exists, so one failed write does
        // not stop the rest.
        Assert.EndsWith("[Promo] FAILED", g.Out.ToString().Trim());
        Assert.True(File.Exists(Promo("client_icon_256x256.png")));
    }

    [Fact]
    public void TheWordmarkTakesTheLargestWholeScaleThatFits()
    {
        // The scale must be the largest whole number at which the grid fits in 414 by 129: this
        // scale fits, and one more overflows a side.
        int scale = PixelLogo.ScaleFor(414, 129);
        var mark = PixelLogo.Create(scale);
        Assert.True(mark.GetWidth() <= 414 && mark.GetHeight() <= 129);
        Assert.True(PixelLogo.GridWidth * (scale + 1) > 414 || PixelLogo.GridHeight * (scale + 1) > 129);
        Assert.Equal((PixelLogo.GridWidth * scale, PixelLogo.GridHeight * scale), (mark.GetWidth(), mark.GetHeight()));
        // A 5 by 5 box gives a scale of 1.
        Assert.Equal(1, PixelLogo.ScaleFor(5, 5));
        // The wordmark's top-left pixel is fully transparent.
        Assert.Equal(0f, mark.GetPixel(0, 0).A);
    }
}
