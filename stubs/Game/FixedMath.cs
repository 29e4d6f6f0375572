// Stand-in for the game's fixed-point maths (BoplFixedMath.Fix and the global Vec2): plain
// 32.32 fixed point, written from the mod's calls only.
using System;
using UnityEngine;

namespace BoplFixedMath
{
    /// <summary>
    /// A fixed-point number with 32 fractional bits.
    /// </summary>
    [Serializable]
    public struct Fix : IEquatable<Fix>, IComparable<Fix>
    {
        private const int FractionBits = 32;
        private const long OneRaw = 1L << FractionBits;

        public long RawValue;

        public static readonly Fix Zero = new Fix { RawValue = 0 };
        public static readonly Fix One = new Fix { RawValue = OneRaw };

        public static explicit operator Fix(float v) { return new Fix { RawValue = (long)Math.Round((double)v * OneRaw) }; }
        public static explicit operator Fix(double v) { return new Fix { RawValue = (long)Math.Round(v * OneRaw) }; }
        public static explicit operator Fix(int v) { return new Fix { RawValue = (long)v << FractionBits }; }
        public static explicit operator float(Fix f) { return (float)((double)f.RawValue / OneRaw); }
        public static explicit operator double(Fix f) { return (double)f.RawValue / OneRaw; }
        /// <summary>Truncates toward negative infinity, as an arithmetic shift does.</summary>
        public static explicit operator long(Fix f) { return f.RawValue >> FractionBits; }
        public static explicit operator int(Fix f) { return (int)(f.RawValue >> FractionBits); }

        public static Fix operator +(Fix a, Fix b) { return new Fix { RawValue = a.RawValue + b.RawValue }; }
        public static Fix operator -(Fix a, Fix b) { return new Fix { RawValue = a.RawValue - b.RawValue }; }
        public static Fix operator -(Fix a) { return new Fix { RawValue = -a.RawValue }; }
        public static Fix operator *(Fix a, Fix b) { return new Fix { RawValue = (long)(((Int128)a.RawValue * b.RawValue) >> FractionBits) }; }
        public static Fix operator /(Fix a, Fix b) { return new Fix { RawValue = (long)(((Int128)a.RawValue << FractionBits) / b.RawValue) }; }

        public static bool operator <(Fix a, Fix b) { return a.RawValue < b.RawValue; }
        public static bool operator >(Fix a, Fix b) { return a.RawValue > b.RawValue; }
        public static bool operator <=(Fix a, Fix b) { return a.RawValue <= b.RawValue; }
        public static bool operator >=(Fix a, Fix b) { return a.RawValue >= b.RawValue; }
        public static bool operator <=(Fix a, int b) { return a <= (Fix)b; }
        public static bool operator >=(Fix a, int b) { return a >= (Fix)b; }
        public static bool operator ==(Fix a, Fix b) { return a.RawValue == b.RawValue; }
        public static bool operator !=(Fix a, Fix b) { return a.RawValue != b.RawValue; }

        public static Fix Abs(Fix a) { return a.RawValue < 0 ? -a : a; }
        public static Fix Min(Fix a, Fix b) { return a < b ? a : b; }
        public static Fix Max(Fix a, Fix b) { return a > b ? a : b; }
        public static Fix Sqrt(Fix a) { return a.RawValue <= 0 ? Zero : (Fix)Math.Sqrt((double)a); }

        public bool Equals(Fix other) { return RawValue == other.RawValue; }
        public override bool Equals(object obj) { return obj is Fix f && f.RawValue == RawValue; }
        public override int GetHashCode() { return RawValue.GetHashCode(); }
        public int CompareTo(Fix other) { return RawValue.CompareTo(other.RawValue); }
        public override string ToString() { return ((double)this).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture); }
    }
}

/// <summary>
/// A 2-D vector of fixed-point numbers.
/// </summary>
[Serializable]
public struct Vec2
{
    public BoplFixedMath.Fix x;
    public BoplFixedMath.Fix y;

    public Vec2(BoplFixedMath.Fix x, BoplFixedMath.Fix y) { this.x = x; this.y = y; }

    public static Vec2 zero { get { return new Vec2(BoplFixedMath.Fix.Zero, BoplFixedMath.Fix.Zero); } }
    public static Vec2 up { get { return new Vec2(BoplFixedMath.Fix.Zero, BoplFixedMath.Fix.One); } }
    public static Vec2 right { get { return new Vec2(BoplFixedMath.Fix.One, BoplFixedMath.Fix.Zero); } }

    public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.x + b.x, a.y + b.y); }
    public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.x - b.x, a.y - b.y); }
    public static Vec2 operator -(Vec2 a) { return new Vec2(-a.x, -a.y); }
    public static Vec2 operator *(Vec2 a, BoplFixedMath.Fix s) { return new Vec2(a.x * s, a.y * s); }
    public static Vec2 operator /(Vec2 a, BoplFixedMath.Fix s) { return new Vec2(a.x / s, a.y / s); }

    public static BoplFixedMath.Fix Dot(Vec2 a, Vec2 b) { return a.x * b.x + a.y * b.y; }
    public static BoplFixedMath.Fix Magnitude(Vec2 a) { return BoplFixedMath.Fix.Sqrt(Dot(a, a)); }
    public static Vec2 Normalized(Vec2 a) { return a / Magnitude(a); }
    /// <summary>Like Normalized, but a zero vector stays zero instead of dividing by zero.</summary>
    public static Vec2 NormalizedSafe(Vec2 a)
    {
        BoplFixedMath.Fix m = Magnitude(a);
        return m > BoplFixedMath.Fix.Zero ? a / m : zero;
    }
    /// <summary>Multiplies the two vectors as complex numbers (x + iy), which rotates a by b's angle.</summary>
    public static Vec2 ComplexMul(Vec2 a, Vec2 b) { return new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x); }

    public static implicit operator Vector2(Vec2 v) { return new Vector2((float)v.x, (float)v.y); }
    public static explicit operator Vec2(Vector2 v) { return new Vec2((BoplFixedMath.Fix)v.x, (BoplFixedMath.Fix)v.y); }

    public override string ToString() { return "(" + x + ", " + y + ")"; }
}
