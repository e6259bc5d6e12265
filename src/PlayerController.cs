/*
 * Drives a Fighter from mouse and keyboard. Mouse motion turns the body and pitches the camera
 * pivot, and large vertical flicks set the combat direction. UpdateIntent turns action states into
 * movement, attack, block and jump requests on the base class. _Ready decides once whether this
 * instance is local: only a local instance takes the camera and cursor, and mouse and key events
 * are ignored on other instances. F5 cycles three camera placements, and ApplyViewpoint shows or
 * hides the body to match.
 */
using Godot;

namespace Sword;

public partial class PlayerController : Fighter
{
    [Export]
    public float MouseSensitivity { get; set; } = 0.0025f;

    /// <summary>
    /// Pixels of vertical movement in a single motion event needed to change combat direction;
    /// smaller movements only pitch the camera.
    /// </summary>
    [Export]
    public float DirectionThreshold { get; set; } = 6f;

    [Export]
    public float MinPitchDegrees { get; set; } = -70f;

    [Export]
    public float MaxPitchDegrees { get; set; } = 60f;

    [Export]
    public NodePath CameraPivotPath { get; set; } = "CameraPivot";

    private Node3D _cameraPivot;
    private float _pitch;

    private enum Viewpoint { ThirdPerson, FirstPerson, SecondPerson }
    private Viewpoint _view = Viewpoint.ThirdPerson;
    private Camera3D _camera;
    private Node3D _bodyMesh;
    private Node3D _appearance;
    private bool _hasModel;
    private bool _isLocal;

    protected override bool AutoFaceOpponent => false;

    public override void _Ready()
    {
        base._Ready();
        _cameraPivot = GetNodeOrNull<Node3D>(CameraPivotPath);
        _camera = _cameraPivot?.GetNodeOrNull<Camera3D>("Camera3D");
        _bodyMesh = GetNodeOrNull<Node3D>("Mesh");
        var character = GetNodeOrNull<Character>("Appearance");
        _appearance = character;
        _hasModel = character?.HasModel ?? false;

        // True when there is no network session or this peer owns the node. The value is fixed
        // here and gates camera, cursor and event handling afterwards.
        _isLocal = !IsNetworked || IsMultiplayerAuthority();

        if (_camera != null)
        {
            // Only the local fighter's camera becomes current, so remote fighters never take over
            // the view.
            _camera.Current = _isLocal;
        }

        if (_isLocal)
        {
            ApplyViewpoint();
            Input.MouseMode = Input.MouseModeEnum.Captured;
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!_isLocal)
        {
            return;
        }

        // Requiring a captured cursor stops looking around while the pause menu has made the mouse
        // visible.
        if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            RotateY(-motion.Relative.X * MouseSensitivity);
            if (_cameraPivot != null)
            {
                // Moving the mouse up gives a negative Relative.Y, which raises pitch. The result
                // stays between the exported limits in radians, about -1.22 to 1.05 with the
                // defaults.
                _pitch = Mathf.Clamp(_pitch - motion.Relative.Y * MouseSensitivity,
                    Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
                _cameraPivot.Rotation = new Vector3(_pitch, 0f, 0f);
            }

            // With the default threshold of 6, a 10-pixel upward event (Relative.Y = -10) sets Up,
            // while a 4-pixel one leaves the previous direction unchanged.
            if (motion.Relative.Y < -DirectionThreshold)
            {
                SetCombatDirection(Direction.Up);
            }
            else if (motion.Relative.Y > DirectionThreshold)
            {
                SetCombatDirection(Direction.Down);
            }
        }

        if (@event.IsActionPressed("kick"))
        {
            RequestKick();
        }

        // Ignoring echoes keeps a held F5 from cycling repeatedly. The modulo wraps ThirdPerson to
        // FirstPerson to SecondPerson and back.
        if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.F5)
        {
            _view = (Viewpoint)(((int)_view + 1) % 3);
            ApplyViewpoint();
        }
    }

    private void ApplyViewpoint()
    {
        if (_camera != null)
        {
            switch (_view)
            {
                case Viewpoint.FirstPerson:
                    _camera.Position = new Vector3(0f, 0.25f, -0.35f);
                    _camera.Rotation = Vector3.Zero;
                    break;
                // Places the camera in front of the pivot and turns it half a turn to look back at
                // the fighter.
                case Viewpoint.SecondPerson:
                    _camera.Position = new Vector3(0f, 0.4f, -3.5f);
                    _camera.Rotation = new Vector3(0f, Mathf.Pi, 0f);
                    break;
                default:
                    // Places the camera behind and above the pivot, looking along its forward
                    // axis.
                    _camera.Position = new Vector3(0f, 0.4f, 3.5f);
                    _camera.Rotation = Vector3.Zero;
                    break;
            }
        }

        bool first = _view == Viewpoint.FirstPerson;
        // The body mesh only stands in until a model is attached.
        if (_appearance != null)
        {
            // Hidden in first person so the model does not block the camera placed close to the
            // pivot.
            _appearance.Visible = !first;
        }
        if (_bodyMesh != null)
        {
            _bodyMesh.Visible = !first && !_hasModel;
        }
    }

    protected override void UpdateIntent(double delta)
    {
        // GetVector yields a vector no longer than 1, with forward mapped to negative Y.
        MoveInput = Input.GetVector("move_left", "move_right", "move_forward", "move_back");

        // Press and release are edge events, so attack hold and release each fire once per press.
        // Block is resent on every call as the current held state.
        if (Input.IsActionJustPressed("attack"))
        {
            RequestAttackHold();
        }
        else if (Input.IsActionJustReleased("attack"))
        {
            RequestAttackRelease();
        }

        RequestBlock(Input.IsActionPressed("block"));

        if (Input.IsActionJustPressed("jump"))
        {
            RequestJump();
        }
    }
}
