using Godot;

namespace Sword;

/// <summary>
/// Equality compares every field by value, floats exactly.
/// </summary>
public sealed record BodyStyle(
    Color Tint,
    float Metallic = 0f,
    float Roughness = 0.9f);
    
public sealed record SwordStyle(
    Color Blade,
    Color Guard,
    Color Grip,
    float BladeMetallic = 0.9f,
    float BladeRoughness = 0.25f);
