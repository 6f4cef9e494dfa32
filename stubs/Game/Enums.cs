// Plain stand-in for the game's shared enums, with the values the plug-in names. Where the plug-in's files name one
// value in two spellings (Rarity.Legendary / Exotic, SkinType.Colour / Dragon, EffectType.Cryo / Shatter ...), both
// name the same value; the numbers follow the plug-in's casts ((Rarity)4 is Oddity, (Rarity)5 the contraband tier).
using System;

public enum Rarity
{
    Common = 0,
    Rare = 1,
    Epic = 2,
    Exotic = 3,
    Oddity = 4,
    Contraband = 5,
    Uncommon = 1,
    Legendary = Exotic,
    COMMON = 0,
    UNCOMMON = 1,
    RARE = 2,
    LEGENDARY = 3,
}

public enum EffectType
{
    None = 0,
    Fire = 1,
    Electric = 2,
    Acid = 3,
    Decay = 4,
    Wet = 6,
    Gas = 7,
    Spark = 8,
    Luminous = 9,
    Cryo = 10,
    Boomerang = 11,
    criticals = 12,
    Burning = Fire,
    Shock = Electric,
    lightning = Electric,
    Poison = Acid,
    Freeze = Cryo,
    Shatter = Cryo,
}

[Flags]
public enum DamageFlags
{
    None = 0,
    Critical = 1,
    Energy = 2,
    HitDisableable = 4,
    Instakill = 8,
    Melee = 16,
    NoGore = 32,
    NonLethal = 64,
    SkipHealthbar = 128,
    TargetMultiplier1 = 256,
    Wound = 512,
}

/// <summary>Bit flags: a target type "shares" a queried type when the bits overlap (Enemy | Player = 5 hits both).</summary>
[Flags]
public enum TargetType
{
    Enemy = 1,
    Other = 2,
    Player = 4,
}

public enum GearType
{
    Primary = 0,
    Secondary = 1,
    Throwable = 2,
    Melee = 3,
}

public enum OverrideType
{
    Add = 0,
    Mult = 1,
    Fixed = 2,
    Strong = 3,
    Weak = 4,
}

public enum SkinType
{
    Dragon = 0,
    Gasmask = 1,
    Darkforce = 2,
    Bifurcation = 3,
    Colour = Dragon,
    Skin = Gasmask,
    Model = Darkforce,
    Motion = Bifurcation,
}

public enum SurfaceMaterial
{
    None = 0,
    Metal = 1,
    Rock = 2,
    Flesh = 3,
}
