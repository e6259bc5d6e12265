using System;
using System.Threading.Tasks;
using Godot;

namespace Sword;

/// <summary>
/// Steam store capture tool — renders every store image straight from the game's
/// own models and world scenes via a SubViewport. No desktop capture, no editor,
/// deterministic output.
///
/// Writes the images into the project's promo/ folder (proof renders into
/// promo/proofs/) and quits. The user arguments --diag-real and --contact-sheet
/// run the diagnostic passes instead.
///
/// Poses come from AnimationPlayer.Seek on the game's own clips.
/// </summary>
public partial class PromoCapture : Node
{
    private const string PlainsWorldPath = "res://scenes/worlds/PlainsWorld.tscn";
    private const string CastleWorldPath = "res://scenes/worlds/CastleWorld.tscn";
    private const string RigPath = "res://models/animations/Sword And Shield Idle.fbx";

    private SubViewport _vp;
    private Node3D _stage;
    private Control _hud;
    private PackedScene _rig;
    private string _outDir = "";
    private bool _failed;

    public override void _Ready()
    {
        _outDir = ProjectSettings.GlobalizePath("res://promo/");
        System.IO.Directory.CreateDirectory(_outDir);
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(_outDir, "proofs"));
        _rig = GD.Load<PackedScene>(RigPath);

        _vp = new SubViewport
        {
            OwnWorld3D = true,                     // private world: the game scene never bleeds in
            Size = new Vector2I(1920, 1080),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always
        };
        AddChild(_vp);
        _stage = new Node3D { Name = "Stage" };
        _vp.AddChild(_stage);

        // Deliberately not awaited, since _Ready cannot await. RunAsync catches its own exceptions
        // and always ends by quitting, so a failed capture never leaves the process hanging.
        RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--diag-real") >= 0)
            {
                await CaptureRealGameReference();
            }
            else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--contact-sheet") >= 0)
            {
                await CaptureContactSheets();
            }
            else
            {
                await CaptureScreenshots();
                await CaptureCapsules();
                await CaptureIcons();
                SaveLibraryLogo();
            }
        }
        catch (Exception e)
        {
            _failed = true;
            GD.PushError($"[Promo] capture failed: {e}");
        }
        GD.Print(_failed ? "[Promo] FAILED" : "[Promo] ALL ASSETS WRITTEN");
        // Exit code 1 if any step threw or any file failed to write (Report also sets _failed), so
        // a batch script can detect a partial run.
        GetTree().Quit(_failed ? 1 : 0);
    }

    // Renders the REAL game (root-scale Player on its actual floor) off its own
    // camera and dumps the framebuffer — the authoritative height reference every
    // promo character is calibrated against.
    private async Task CaptureRealGameReference()
    {
        var main = GD.Load<PackedScene>("res://scenes/Main.tscn").Instantiate();
        // Deferred because the root cannot take a new child while it is still setting up its
        // children during this _Ready.
        GetTree().Root.CallDeferred(Node.MethodName.AddChild, main);
        // The full game scene gets 150 frames to finish loading and placing the Player before the
        // grab, far more than the eight used for staged renders.
        for (int i = 0; i < 150; i++)
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // Reads the main window's viewport, not _vp. The real game renders through its own camera
        // outside the private stage world.
        var img = GetViewport().GetTexture().GetImage();
        img.Convert(Image.Format.Rgba8);
        Save(img, "proofs/contact_diag_realgame.png");
        var player = main.GetNodeOrNull<Node3D>("Player");
        if (player != null)
        {
            GD.Print($"[Promo] diag player origin y={player.GlobalPosition.Y:0.###}");
            var ap = player.GetNodeOrNull<Node3D>("Appearance");
            if (ap != null) GD.Print($"[Promo] diag appearance mesh minY={MeshMinY(ap):0.###}");
        }
        // Leaves the cursor visible after the game scene has run.
        Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    // Depth-first search for the first MeshInstance3D with the given node name.
    private static MeshInstance3D FindPart(Node root, string name)
    {
        // Node names are StringName, so the string is converted before comparing.
        if (root is MeshInstance3D mesh && mesh.Name == (StringName)name)
            return mesh;
        foreach (Node child in root.GetChildren())
        {
            var found = FindPart(child, name);
            if (found != null) return found;
        }
        return null;
    }

    // Lowest world-space Y of every visible mesh under root.
    private static float MeshMinY(Node root)
    {
        // A subtree with no visible mesh returns float.MaxValue, so the printed diagnostics show
        // that value instead of a height.
        float minY = float.MaxValue;
        foreach (Node child in root.GetChildren())
            minY = Mathf.Min(minY, MeshMinY(child));
        if (root is MeshInstance3D mesh && mesh.Visible)
        {
            // Transforming the local AABB gives a world-space box that encloses the rotated mesh.
            // Its Position.Y is the lowest point.
            var box = mesh.GlobalTransform * mesh.GetAabb();
            minY = Mathf.Min(minY, box.Position.Y);
        }
        return minY;
    }

    // Validates the exact poses each clip passes through: ten evenly spaced
    // phases per clip, laid side by side on one sheet.
    private async Task CaptureContactSheets()
    {
        // Scale diagnostic: an idle knight beside a 1 m cube and a 1.8 m post.
        var diag = await Render(800, 800, PlainsWorldPath, s =>
        {
            Knight(s, new Vector3(0f, 0f, 0f), 0f, Character.Gender.Male,
                "skin_default", "idle", 0f);
            s.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = Vector3.One }, Position = new Vector3(0f, 0.5f, 1.6f) });
            s.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.2f, 1.8f, 0.2f) }, Position = new Vector3(0f, 0.9f, -1.6f) });
        }, new Vector3(6f, 1.5f, 0f), new Vector3(0f, 1.2f, 0f), 45f, false);
        Save(diag, "proofs/contact_diag_scale.png");
        // _stage still holds the scene just rendered, because it is only cleared at the start of
        // the next Render.
        GD.Print($"[Promo] diag capture-knight mesh minY={MeshMinY(_stage):0.###}");
        string[] clips = { "idle", "run", "attack_up", "attack_down", "block_up", "block_down", "kick", "stun" };
        foreach (var clip in clips)
        {
            // The width fits ten frames side by side: 10 × 256 = 2560.
            var sheet = Image.CreateEmpty(2560, 384, false, Image.Format.Rgba8);
            for (int i = 0; i < 10; i++)
            {
                // The phases run 0.0 to 0.9 and never reach 1.0, so a looping clip does not show
                // its first pose twice.
                float phase = i / 10f;
                var f = await Render(256, 384, PlainsWorldPath, s =>
                {
                    Knight(s, new Vector3(0f, 0f, 0f), 0f, Character.Gender.Male,
                        "skin_default", clip, phase);
                }, new Vector3(3.0f, 1.2f, 0f), new Vector3(0f, 1.0f, 0f), 50f, false);
                // Frame i lands at x = i × 256. For example, the sixth frame (i = 5) starts at x =
                // 1280.
                sheet.BlitRect(f, new Rect2I(0, 0, 256, 384), new Vector2I(i * 256, 0));
            }
            Save(sheet, "proofs/contact_" + clip + ".png");
        }
    }

    // ---- The six store screenshots (1920x1080) -------------------------------

    private async Task CaptureScreenshots()
    {
        // 1. Hero duel on the plains — attack_up rising, block_up bracing.
        await Shot("screenshot_01_plains_clash.png", 1920, 1080, PlainsWorldPath, s =>
        {
            Knight(s, new Vector3(0.0f, 0f, 1.0f), 0f, Character.Gender.Male,
                "skin_default", "attack_up", 0.30f);
            Knight(s, new Vector3(0.0f, 0f, -1.0f), 180f, Character.Gender.Female,
                "skin_crimson_duelist", "block_up", 0.40f);
        }, new Vector3(3.1f, 1.5f, 0.15f), new Vector3(0f, 0.95f, 0f), 55f, 78f);

        // 2. Third-person view of a plains duel — attack_down against block_down.
        await Shot("screenshot_02_plains_thirdperson.png", 1920, 1080, PlainsWorldPath, s =>
        {
            Knight(s, new Vector3(-0.45f, 0f, 2.0f), 8f, Character.Gender.Male,
                "skin_knight_gold", "attack_down", 0.15f);
            Knight(s, new Vector3(0.55f, 0f, -0.8f), 188f, Character.Gender.Female,
                "skin_default", "block_down", 0.35f);
        }, new Vector3(0f, 1.95f, 5.5f), new Vector3(0f, 1.1f, -2f), 75f, 100f);

        // 3. Castle duel — attack_down drive against a block_down guard.
        await Shot("screenshot_03_castle_duel.png", 1920, 1080, CastleWorldPath, s =>
        {
            Knight(s, new Vector3(0.3f, 0f, 1.0f), 0f, Character.Gender.Female,
                "skin_knight_gold", "attack_down", 0.70f);
            Knight(s, new Vector3(-0.2f, 0f, -1.1f), 180f, Character.Gender.Male,
                "skin_midnight_steel", "block_down", 0.35f);
        }, new Vector3(2.8f, 1.35f, 2.3f), new Vector3(0f, 0.95f, -0.3f), 58f, 62f);

        // 4. Castle kick landing on a stunned opponent.
        await Shot("screenshot_04_castle_kick.png", 1920, 1080, CastleWorldPath, s =>
        {
            Knight(s, new Vector3(0.0f, 0f, 0.8f), 0f, Character.Gender.Male,
                "skin_default", "kick", 0.60f);
            Knight(s, new Vector3(0.0f, 0f, -1.0f), 180f, Character.Gender.Female,
                "skin_midnight_steel", "stun", 0.30f);
        }, new Vector3(-2.8f, 1.4f, -0.3f), new Vector3(0f, 0.9f, 0f), 58f, 91f);

        // 5. Plains duel with a women-only cast — same matchup, other world.
        await Shot("screenshot_05_plains_duel_female.png", 1920, 1080, PlainsWorldPath, s =>
        {
            Knight(s, new Vector3(0.0f, 0f, 1.0f), 0f, Character.Gender.Female,
                "skin_midnight_steel", "attack_up", 0.35f);
            Knight(s, new Vector3(0.0f, 0f, -1.0f), 180f, Character.Gender.Female,
                "skin_knight_gold", "block_up", 0.40f);
        }, new Vector3(0.8f, 1.9f, -2.9f), new Vector3(0f, 1.2f, 0.6f), 60f, 45f);

        // 6. Castle wind-up — attack_up against a block_up guard, seen from high.
        await Shot("screenshot_06_castle_windup.png", 1920, 1080, CastleWorldPath, s =>
        {
            Knight(s, new Vector3(0.0f, 0f, 1.0f), 0f, Character.Gender.Male,
                "skin_crimson_duelist", "attack_up", 0.25f);
            Knight(s, new Vector3(0.0f, 0f, -1.2f), 180f, Character.Gender.Female,
                "skin_default", "block_up", 0.40f);
        }, new Vector3(4.3f, 2.6f, 4.3f), new Vector3(0f, 1.0f, -0.4f), 50f, 100f);
    }

    // ---- Store capsules and the library hero ----------------------------------

    private async Task CaptureCapsules()
    {
        // Header capsule 920x430: wide castle duel, wordmark centred near the top.
        var header = await Render(920, 430, CastleWorldPath, DuelPair,
            new Vector3(3.4f, 1.25f, 1.40f), new Vector3(0f, 1f, -0.35f), 46f, true);
        // Centres the mark vertically at 16% of the height, which is about y = 68 on a 430 px
        // image, clamped to stay inside.
        OverlayLogo(header, PixelLogo.ScaleFor(414, 129), 0.16f);
        Save(header, "header_capsule_920x430.png");
        // One render is written under both store names.
        Save(header, "library_header_920x430.png");

        // Main capsule 1232x706: the same duel, slightly wider field of view.
        var main = await Render(1232, 706, CastleWorldPath, DuelPair,
            new Vector3(3.4f, 1.25f, 1.40f), new Vector3(0f, 1f, -0.35f), 50f, true);
        OverlayLogo(main, PixelLogo.ScaleFor(554, 197), 0.15f);
        Save(main, "main_capsule_1232x706.png");

        // Small capsule 462x174: close castle duel, darkened, logo centred.
        var small = await Render(462, 174, CastleWorldPath, DuelPair,
            new Vector3(2.1f, 1.35f, 0.4f), new Vector3(0f, 1.15f, 0f), 42f, true);
        // Darkens before the logo is blended, so the wordmark keeps full brightness over the
        // dimmed scene.
        Darken(small, 0.42f);
        OverlayLogo(small, PixelLogo.ScaleFor(429, 139), 0.50f);
        Save(small, "small_capsule_462x174.png");
        // Proof renders of the small capsule downscaled to the sizes the store
        // shows it at.
        SaveProofScaled(small, 184, 69, "proofs/small_capsule_184x69.png");
        SaveProofScaled(small, 120, 45, "proofs/small_capsule_120x45.png");

        // Vertical capsule 748x896 and Library capsule 600x900: a lone striker,
        // wordmark near the top.
        var vert = await Render(748, 896, CastleWorldPath, LoneStriker,
            new Vector3(3.4f, 1.6f, 1.9f), new Vector3(0f, 1.35f, -0.5f), 48f, true);
        OverlayLogo(vert, PixelLogo.ScaleFor(673, 161), 0.10f);
        Save(vert, "vertical_capsule_748x896.png");
        var lib = await Render(600, 900, CastleWorldPath, LoneStriker,
            new Vector3(3.4f, 1.6f, 1.9f), new Vector3(0f, 1.35f, -0.5f), 50f, true);
        OverlayLogo(lib, PixelLogo.ScaleFor(540, 144), 0.10f);
        Save(lib, "library_capsule_600x900.png");

        // Library hero 3840x1240: the wide castle duel, wordmark centred near the
        // top, MSAA on.
        var hero = await Render(3840, 1240, CastleWorldPath, DuelPair,
            new Vector3(7.5f, 1.9f, 0.0f), new Vector3(0f, 1.1f, 0f), 42f, true);
        OverlayLogo(hero, PixelLogo.ScaleFor(820, 240), 0.16f);
        Save(hero, "library_hero_3840x1240.png");
    }

    // ---- Client + community game icons --------------------------------------

    private async Task CaptureIcons()
    {
        // A throwaway 32x32 pass stages the knight so the helmet and visor can be
        // located; the icon camera then sits in front of the visor, a little to
        // the side and above, looking at the head.
        await Render(32, 32, PlainsWorldPath, IdleKnight, new Vector3(3, 2, 0),
            new Vector3(0, 1.5f, 0), 40f, false);
        // The throwaway render is still on the stage, so its helmet and visor can be searched
        // here.
        var helmet = FindPart(_stage, "Helmet");
        var visor = FindPart(_stage, "VisorSlit");
        // If a part is missing, the head falls back to (0, 1.8, 0) and the face to one unit along
        // +X.
        var head = helmet?.GlobalTransform.Origin ?? new Vector3(0, 1.8f, 0);
        var face = visor?.GlobalTransform.Origin ?? head + new Vector3(1, 0, 0);
        // Y is flattened so the camera offset is level. The height comes only from the Up term
        // below.
        var toFace = face - head; toFace.Y = 0f;
        var faceDir = toFace.Normalized();
        var side = faceDir.Cross(Vector3.Up);
        // Example: head (0, 1.8, 0) and faceDir (1, 0, 0) give side (0, 0, 1), so the camera sits
        // at (1.4, 1.95, 0.35).
        var iconCam = head + faceDir * 1.4f + side * 0.35f + Vector3.Up * 0.15f;
        GD.Print($"[Promo] icon head at {head}, facing {faceDir}");
        var icon256 = await Render(256, 256, PlainsWorldPath, IdleKnight, iconCam,
            head, 28f, true);
        Save(icon256, "client_icon_256x256.png");
        // Render rebuilds the stage from scratch, so the same IdleKnight setup puts the head back
        // at the position measured above.
        var community = await Render(184, 184, PlainsWorldPath, IdleKnight, iconCam,
            head, 28f, true);
        // SaveJpg converts the image to Rgb8 in place, so alpha is dropped and the image must not
        // be reused after this.
        SaveJpg(community, "community_icon_184x184.jpg");
    }

    // ---- Library logo ---------------------------------------------------------
    // The wordmark at the largest whole pixel scale that fits 1280 px wide,
    // centred on a transparent canvas.
    private void SaveLibraryLogo()
    {
        // Integer division picks the largest whole scale whose mark fits within 1280 px.
        var mark = PixelLogo.Create(1280 / PixelLogo.GridWidth);
        int markH = mark.GetHeight(), canvasW = 1280;
        var img = Image.CreateEmpty(canvasW, markH, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));
        img.BlitRect(mark, new Rect2I(0, 0, mark.GetWidth(), markH),
            new Vector2I((canvasW - mark.GetWidth()) / 2, 0));
        Save(img, "library_logo_1280w.png");
    }

    // ---- rendering ------------------------------------------------------------

    private async Task Shot(string file, int w, int h, string worldPath,
        Action<Node3D> populate, Vector3 cam, Vector3 look, float fov, float hudHealth)
    {
        // Screenshots never use MSAA and always carry the health bar.
        var img = await Render(w, h, worldPath, populate, cam, look, fov, false, hudHealth);
        Save(img, file);
    }

    private async Task<Image> Render(int w, int h, string worldPath,
        Action<Node3D> populate, Vector3 cam, Vector3 look, float fov, bool msaa,
        float? hudHealth = null)
    {
        // One viewport is resized for every image. Size and MSAA are set again each time, so no
        // setting carries over from the previous render.
        _vp.Size = new Vector2I(w, h);
        _vp.Msaa3D = msaa ? Viewport.Msaa.Msaa4X : Viewport.Msaa.Disabled;

        // The previous world, characters, camera and HUD are removed before the new world loads.
        ClearStage();
        var world = GD.Load<PackedScene>(worldPath).Instantiate<Node3D>();
        _stage.AddChild(world);
        populate(_stage);

        var camera = new Camera3D { Fov = fov, Current = true };
        _stage.AddChild(camera);
        camera.Position = cam;
        // LookAt is called after the camera is in the tree, because it works on global transforms.
        camera.LookAt(look, Vector3.Up);

        if (hudHealth is { } health) AddHud(health);

        // Let the new scene settle a few frames before the grab.
        for (int i = 0; i < 8; i++)
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

        var img = _vp.GetTexture().GetImage();
        // Converted to Rgba8 so that BlitRect and BlendRect, which need matching formats, work
        // against the logo and sheet images.
        img.Convert(Image.Format.Rgba8);
        return img;
    }

    // The game's own Character node, using the shared rig for both genders with a
    // 180-degree model yaw, wrapped in a Node3D so `yawDeg` is the true facing,
    // and posed by seeking its AnimationPlayer clip to a phase — or left in its
    // rest pose when the clip is missing.
    private void Knight(Node3D parent, Vector3 pos, float yawDeg, Character.Gender gender,
        string skinId, string clip, float phase)
    {
        // Every knight stands 0.05 m above the given position.
        var wrapper = new Node3D
        {
            Position = pos + new Vector3(0f, 0.05f, 0f),
            RotationDegrees = new Vector3(0f, yawDeg, 0f)
        };
        var character = new Character
        {
            Name = "Appearance",
            SelectedGender = gender,
            SkinId = skinId,
            MaleModel = _rig,
            FemaleModel = _rig,
            ModelYawDegrees = 180f
        };
        wrapper.AddChild(character);
        parent.AddChild(wrapper);
        // The AnimationPlayer is read only after the character has entered the tree.
        var player = character.AnimationPlayer;
        if (player is null || !player.HasAnimation(clip))
        {
            GD.PushWarning($"[Promo] clip '{clip}' unavailable — knight left in rest pose.");
            return;
        }
        player.Play(clip);
        // The phase is a fraction of the clip length. For example, 0.30 of a 1.2 s clip seeks to
        // 0.36 s. Phases outside 0..1 are clamped.
        float len = player.GetAnimation(clip).Length;
        // With update set to true, Seek applies the pose immediately. Pause then holds that pose
        // for the frames that follow.
        player.Seek(Mathf.Clamp(phase, 0f, 1f) * len, true);
        player.Pause();
    }

    private void AddHud(float health)
    {
        // Bottom-centre health bar drawn over the shot in the viewport's own canvas.
        var bgBox = new StyleBoxFlat { BgColor = new Color(0.08f, 0.08f, 0.1f, 0.7f) };
        bgBox.SetCornerRadiusAll(4);
        var fillBox = new StyleBoxFlat { BgColor = new Color(0.85f, 0.13f, 0.13f, 1f) };
        fillBox.SetCornerRadiusAll(4);
        // The bar is 400 px wide and 26 px tall, with its bottom edge 28 px above the image
        // bottom. It stays centred at any viewport size.
        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = health,
            ShowPercentage = false,
            AnchorLeft = 0.5f,
            AnchorTop = 1f,
            AnchorRight = 0.5f,
            AnchorBottom = 1f,
            OffsetLeft = -200f,
            OffsetTop = -54f,
            OffsetRight = 200f,
            OffsetBottom = -28f,
            GrowHorizontal = Control.GrowDirection.Both,
            GrowVertical = Control.GrowDirection.Begin
        };
        bar.AddThemeStyleboxOverride("background", bgBox);
        bar.AddThemeStyleboxOverride("fill", fillBox);
        // The HUD is a child of the viewport, not of _stage, so ClearStage removes it separately.
        _hud = new Control();
        _hud.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _hud.AddChild(bar);
        _vp.AddChild(_hud);
    }

    private void ClearStage()
    {
        foreach (Node child in _stage.GetChildren())
        {
            // QueueFree only frees at the end of the frame. Removing the node first keeps the old
            // world out of the next render and out of FindPart.
            _stage.RemoveChild(child);   // immediate — deterministic between variants
            child.QueueFree();
        }
        if (_hud is not null)
        {
            _vp.RemoveChild(_hud);
            _hud.QueueFree();
            _hud = null;
        }
    }

    private static void OverlayLogo(Image target, int scale, float centerYFrac)
    {
        var mark = PixelLogo.Create(scale);
        int x = (target.GetWidth() - mark.GetWidth()) / 2;
        int y = (int)(target.GetHeight() * centerYFrac) - mark.GetHeight() / 2;
        // Keeps the mark fully inside vertically. If the mark is taller than the target, it is
        // pinned to y = 0.
        y = Mathf.Clamp(y, 0, Mathf.Max(0, target.GetHeight() - mark.GetHeight()));
        target.BlendRect(mark, new Rect2I(0, 0, mark.GetWidth(), mark.GetHeight()), new Vector2I(x, y));
    }

    private static void Darken(Image img, float factor)
    {
        for (int y = 0; y < img.GetHeight(); y++)
            for (int x = 0; x < img.GetWidth(); x++)
            {
                var p = img.GetPixel(x, y);
                // Only the colour channels are scaled. Alpha is kept.
                img.SetPixel(x, y, new Color(p.R * factor, p.G * factor, p.B * factor, p.A));
            }
    }

    private void Save(Image img, string file)
    {
        string path = System.IO.Path.Combine(_outDir, file);
        var err = img.SavePng(path);
        Report(file, img, err);
    }

    private void SaveJpg(Image img, string file)
    {
        string path = System.IO.Path.Combine(_outDir, file);
        // JPEG has no alpha channel, so the image is converted to Rgb8 first.
        img.Convert(Image.Format.Rgb8);
        var err = img.SaveJpg(path, 0.92f);
        Report(file, img, err);
    }

    private void SaveProofScaled(Image src, int w, int h, string file)
    {
        // A deep copy, so resizing never touches the source image.
        var img = (Image)src.Duplicate(true);
        img.Resize(w, h, Image.Interpolation.Lanczos);
        Save(img, file);
    }

    private void Report(string file, Image img, Error err)
    {
        if (err != Error.Ok)
        {
            // The failure is recorded, and the remaining images are still written.
            _failed = true;
            GD.PushError($"[Promo] FAILED to write {file}: {err}");
            return;
        }
        GD.Print($"[Promo] wrote {file} ({img.GetWidth()}x{img.GetHeight()})");
    }

    // Capsule framings. Duel pair: the default male attacking from +Z, the
    // crimson female guarding from -Z.
    private void DuelPair(Node3D s)
    {
        // Both knights are offset sideways in opposite directions, so they do not overlap from the
        // capsule cameras.
        Knight(s, new Vector3(-0.55f, 0, 1.0f), 0f, Character.Gender.Male,
            "skin_default", "attack_up", 0.30f);
        Knight(s, new Vector3(0.55f, 0, -1.1f), 180f, Character.Gender.Female,
            "skin_crimson_duelist", "block_up", 0.40f);
    }

    private void LoneStriker(Node3D s)  // vertical / library capsule: a single striker
    {
        Knight(s, new Vector3(0f, 0, 0.0f), 0f, Character.Gender.Male,
            "skin_knight_gold", "attack_up", 0.12f);
    }

    private void IdleKnight(Node3D s)  // icons: idle knight at the origin
    {
        Knight(s, new Vector3(0f, 0, 0f), 0f, Character.Gender.Male,
            "skin_default", "idle", 0f);
    }
}
