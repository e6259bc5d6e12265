/*
 * Sets up a one-on-one fight: finds the player, an optional bot and an optional HUD health bar,
 * pairs the two fighters as each other's opponents, and copies the player's health into the bar
 * every frame. The bot is freed when the user command-line arguments include --no-bot. When either
 * fighter raises Defeated, a one-shot timer waits RoundResetSeconds and then returns both fighters
 * to the positions they held at startup.
 */
using System.Linq;
using Godot;

namespace Sword;

/// <summary>
/// The fight arena: owns the HUD health bar and round reset flow.
/// </summary>
public partial class Arena : Node3D
{
    [Export] public NodePath PlayerPath { get; set; } = "Player";
    [Export] public NodePath BotPath { get; set; } = "Bot";
    [Export] public NodePath HealthBarPath { get; set; } = "HUD/HealthBar";
    [Export] public float RoundResetSeconds { get; set; } = 2.5f;

    private Fighter _player;
    private Fighter _bot;
    private ProgressBar _healthBar;
    private Vector3 _playerSpawn;
    private Vector3 _botSpawn;
    /// <summary>
    /// Set by the first defeat and cleared only after the reset, so a second defeat during the wait
    /// schedules no extra timer or reset.
    /// </summary>
    private bool _resetting;

    public override void _Ready()
    {
        _player = GetNode<Fighter>(PlayerPath);
        _healthBar = GetNodeOrNull<ProgressBar>(HealthBarPath);
        if (_healthBar != null)
        {
            _healthBar.MaxValue = _player.MaxHealth;
            _healthBar.Value = _player.Health;
        }
        _playerSpawn = _player.GlobalPosition;
        // User args are only those given after a standalone -- on the command line.
        bool noBot = OS.GetCmdlineUserArgs().Contains("--no-bot");
        Fighter bot = GetNodeOrNull<Fighter>(BotPath);
        if (noBot && bot != null)
        {
            bot.QueueFree();
            bot = null;
        }
        _bot = bot;
        if (_bot != null)
        {
            _botSpawn = _bot.GlobalPosition;
            _player.Opponent = _bot;
            _bot.Opponent = _player;
            _player.Defeated += OnDefeated;
            _bot.Defeated += OnDefeated;
        }
    }

    public override void _Process(double delta)
    {
        if (_healthBar != null)
        {
            _healthBar.Value = _player.Health;
        }
    }

    private void OnDefeated(Fighter loser)
    {
        if (_resetting) return;
        _resetting = true;
        GetTree().CreateTimer(RoundResetSeconds).Timeout += () =>
        {
            _player.ResetFor(_playerSpawn);
            _bot.ResetFor(_botSpawn);
            _resetting = false;
        };
    }
}
