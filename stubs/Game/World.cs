// Stand-in for the game's deterministic physics world (fixed-point transforms, bodies, platforms
// and the circle cast), written from the mod's calls only.
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// The simulated position and rotation (radians) of an object; the Unity transform follows it.
/// </summary>
public class FixTransform : MonoBehaviour
{
    private Vec2 _position;
    private Fix _rotation;

    public bool IsDestroyed { get { return this == null; } }

    public Vec2 position
    {
        get { return _position; }
        set
        {
            _position = value;
            Vector3 p = transform.position;
            transform.position = new Vector3((float)value.x, (float)value.y, p.z);
        }
    }

    public Fix rotation
    {
        get { return _rotation; }
        set
        {
            _rotation = value;
            transform.rotation = Quaternion.Euler(0f, 0f, (float)value * Mathf.Rad2Deg);
        }
    }

    /// <summary>The object's local x axis in world space.</summary>
    public Vec2 right
    {
        get
        {
            double a = (double)_rotation;
            return new Vec2((Fix)Math.Cos(a), (Fix)Math.Sin(a));
        }
    }

    /// <summary>The position and rotation as the level saved them.</summary>
    public Vec2 serializedPosition { get { return _position; } }
    public Fix serializedRotation { get { return _rotation; } }
}

/// <summary>
/// Who and what a circle cast or ray touched.
/// </summary>
public struct PhysicsParent
{
    public FixTransform fixTrans;
}

public class RaycastInformation
{
    public int layer;
    public Fix nearDist;
    public Vec2 nearPos;
    public PhysicsParent pp;
}

/// <summary>A loose physics object: a projectile, a rock, a thrown item.</summary>
public class BoplBody : MonoBehaviour
{
    public Vec2 velocity;
    public Fix radius = (Fix)0.5f;
    public bool held;

    public bool IsDestroyed { get { return this == null; } }

    public Vec2 position
    {
        get { return GetComponent<FixTransform>().position; }
        set { GetComponent<FixTransform>().position = value; }
    }

    public bool IsBeingHeld() { return held; }
}

public class Projectile : MonoBehaviour
{
    public int ownerId = -1;

    public void SetPlayerId(int id) { ownerId = id; }
}

public class DPhysicsBox : MonoBehaviour
{
    public void UpdatePhysicsPositions() { }
}

/// <summary>A rounded rectangle shape: half extents plus a corner radius.</summary>
public class DPhysicsRoundedRect : MonoBehaviour
{
    public Vec2 halfExtents = new Vec2((Fix)5, (Fix)1);
    public Fix radius = (Fix)0.5f;

    public Vec2 CalcExtents() { return halfExtents; }
}

public enum PlatformType
{
    grass,
    snow,
    ice,
    space,
    slime
}

/// <summary>
/// A platform surface that players and objects stick to.
/// </summary>
public class StickyRoundedRectangle : MonoBehaviour
{
    public PlatformType platformType;

    public bool IsDestroyed { get { return this == null; } }

    /// <summary>The nearest point on the platform's rounded outline.</summary>
    public Vec2 GetClosestPoint(Vec2 point)
    {
        DPhysicsRoundedRect shape = GetComponent<DPhysicsRoundedRect>();
        Vec2 local = ToLocal(point);
        Vec2 inner = Inner(shape);
        Vec2 core = Core(local, inner);
        Vec2 off = local - core;
        Fix m = Vec2.Magnitude(off);
        Vec2 outline;
        if (m > Fix.Zero) outline = core + off * (shape.radius / m);
        else
        {
            // Inside the core: push out through the nearest side.
            Fix dx = inner.x - Fix.Abs(local.x), dy = inner.y - Fix.Abs(local.y);
            outline = dx < dy
                ? new Vec2(local.x >= Fix.Zero ? shape.halfExtents.x : -shape.halfExtents.x, local.y)
                : new Vec2(local.x, local.y >= Fix.Zero ? shape.halfExtents.y : -shape.halfExtents.y);
        }
        FixTransform ft = GetComponent<FixTransform>();
        return ft.position + Vec2.ComplexMul(ft.right, outline);
    }

    /// <summary>The outward surface normal at the outline point nearest to the given point.</summary>
    public Vec2 currentNormal(Vec2 point)
    {
        Vec2 local = ToLocal(GetClosestPoint(point));
        return Vec2.ComplexMul(GetComponent<FixTransform>().right, Vec2.NormalizedSafe(local - Core(local, Inner(GetComponent<DPhysicsRoundedRect>()))));
    }

    /// <summary>Whether p lies inside the platform's rectangle.</summary>
    internal bool Contains(Vec2 p)
    {
        DPhysicsRoundedRect shape = GetComponent<DPhysicsRoundedRect>();
        Vec2 local = ToLocal(p);
        return shape != null && Fix.Abs(local.x) <= shape.halfExtents.x && Fix.Abs(local.y) <= shape.halfExtents.y;
    }

    /// <summary>Into the platform's local frame: rotate by the conjugate of right.</summary>
    private Vec2 ToLocal(Vec2 point)
    {
        FixTransform ft = GetComponent<FixTransform>();
        Vec2 right = ft.right;
        return Vec2.ComplexMul(new Vec2(right.x, -right.y), point - ft.position);
    }

    /// <summary>Half extents of the rectangle whose corners are the rounding circles' centres.</summary>
    private static Vec2 Inner(DPhysicsRoundedRect shape)
    {
        return new Vec2(shape.halfExtents.x - shape.radius, shape.halfExtents.y - shape.radius);
    }

    private static Vec2 Core(Vec2 local, Vec2 inner)
    {
        return new Vec2(Clamp(local.x, -inner.x, inner.x), Clamp(local.y, -inner.y, inner.y));
    }

    private static Fix Clamp(Fix v, Fix min, Fix max) { return v < min ? min : v > max ? max : v; }
}

/// <summary>A platform whose size can be changed at run time.</summary>
public class ResizablePlatform : MonoBehaviour
{
    public void ResizePlatform(Fix halfHeight, Fix halfWidth, Fix bevel, bool updateVisuals)
    {
        DPhysicsRoundedRect shape = GetComponent<DPhysicsRoundedRect>();
        if (shape == null) return;
        shape.halfExtents = new Vec2(halfWidth, halfHeight);
        shape.radius = bevel;
    }
}

/// <summary>Moves a platform along a path; only its presence matters to the mod.</summary>
public class AnimateVelocity : MonoBehaviour
{
}

/// <summary>
/// The deterministic physics world's queries.
/// </summary>
public class DetPhysics
{
    private static readonly DetPhysics instance = new DetPhysics();

    public static DetPhysics Get() { return instance; }

    /// <summary>
    /// Fills hits with the bodies whose shapes reach within radius of center and whose layer is
    /// in layerMask; returns how many.
    /// </summary>
    public int CircleCastAll(Vec2 center, Fix radius, int layerMask, ref PhysicsParent[] hits)
    {
        int n = 0;
        foreach (FixTransform ft in UnityEngine.Object.FindObjectsOfType<FixTransform>())
        {
            if ((layerMask & (1 << ft.gameObject.layer)) == 0) continue;
            if (n >= hits.Length) break;
            if (Vec2.Magnitude(ClosestPoint(ft, center) - center) > radius) continue;
            hits[n++] = new PhysicsParent { fixTrans = ft };
        }
        return n;
    }

    /// <summary>
    /// The first body, platform or the water that a ray from origin along direction meets within
    /// maxDistance, ignoring one object; null when it meets nothing.
    /// </summary>
    public RaycastInformation Raycast(Vec2 origin, Vec2 direction, Fix maxDistance, FixTransform ignore)
    {
        Fix step = (Fix)0.05f;
        FixTransform[] all = UnityEngine.Object.FindObjectsOfType<FixTransform>();
        for (Fix d = Fix.Zero; d <= maxDistance; d = d + step)
        {
            Vec2 p = origin + direction * d;
            if (p.y < SceneBounds.WaterHeight)
                return new RaycastInformation { layer = LayerMask.NameToLayer("Water"), nearDist = d, nearPos = p };
            foreach (FixTransform ft in all)
            {
                if (ft == null || ft == ignore || !IsSolid(ft)) continue;
                StickyRoundedRectangle platform = ft.GetComponent<StickyRoundedRectangle>();
                bool inside = platform != null && platform.Contains(p);
                if (Vec2.Magnitude(ClosestPoint(ft, p) - p) > step && !inside) continue;
                return new RaycastInformation { layer = ft.gameObject.layer, nearDist = d, nearPos = p, pp = new PhysicsParent { fixTrans = ft } };
            }
        }
        return null;
    }

    private static bool IsSolid(FixTransform ft)
    {
        return ft.GetComponent<StickyRoundedRectangle>() != null || ft.GetComponent<PlayerPhysics>() != null || ft.GetComponent<BoplBody>() != null;
    }

    /// <summary>The point of the object's shape nearest to p.</summary>
    private static Vec2 ClosestPoint(FixTransform ft, Vec2 p)
    {
        StickyRoundedRectangle platform = ft.GetComponent<StickyRoundedRectangle>();
        if (platform != null) return platform.GetClosestPoint(p);
        Fix r = Fix.Zero;
        PlayerPhysics physics = ft.GetComponent<PlayerPhysics>();
        BoplBody body = ft.GetComponent<BoplBody>();
        if (physics != null) r = physics.radius;
        else if (body != null) r = body.radius;
        Vec2 d = p - ft.position;
        Fix m = Vec2.Magnitude(d);
        return m <= r ? p : ft.position + d * (r / m);
    }
}
