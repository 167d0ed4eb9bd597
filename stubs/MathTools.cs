// Stand-in for the game's API (Vintagestory.API.MathTools): only what the mod calls; none of the game's code.
namespace Vintagestory.API.MathTools;

public enum EnumAxis { X, Y, Z }

public static class ColorUtil
{
    public static int ToRgba(int a, int r, int g, int b) => a << 24 | r << 16 | g << 8 | b;
}

/// <summary>
/// Unlike the game's BlockPos, whose coordinates can be set in place, this record is immutable and
/// compares by value, which the stub's cell dictionaries and Dirty set rely on.
/// </summary>
public record BlockPos(int X, int Y, int Z)
{
    public BlockPos AddCopy(BlockFacing facing) => new(X + facing.X, Y + facing.Y, Z + facing.Z);
    public Vec3d ToVec3d() => new(X, Y, Z);
}

public class BlockFacing(string code, int x, int y, int z)
{
    static readonly BlockFacing[] all =
        [new("north", 0, 0, -1), new("east", 1, 0, 0), new("south", 0, 0, 1), new("west", -1, 0, 0), new("up", 0, 1, 0), new("down", 0, -1, 0)];

    public readonly string Code = code;
    public readonly int X = x, Y = y, Z = z;
    public Vec3f Normalf => new(X, Y, Z);
    public BlockFacing Opposite => all.First(facing => facing.X == -X && facing.Y == -Y && facing.Z == -Z);
    public static BlockFacing FromCode(string code) => all.First(facing => facing.Code == code);
}

public class Vec3d(double x = 0, double y = 0, double z = 0)
{
    public double X = x, Y = y, Z = z;
    public Vec3d Clone() => new(X, Y, Z);
    public Vec3d Set(Vec3d other) => Set(other.X, other.Y, other.Z);
    public Vec3d Add(double x, double y, double z) => Set(X + x, Y + y, Z + z);
    public Vec3d Add(Vec3d other) => Add(other.X, other.Y, other.Z);
    public Vec3d Add(Vec3f other) => Add(other.X, other.Y, other.Z);

    public Vec3d Set(double x, double y, double z)
    {
        (X, Y, Z) = (x, y, z);
        return this;
    }
}

public class Vec3f(float x = 0, float y = 0, float z = 0)
{
    public float X = x, Y = y, Z = z;
    public Vec3f Clone() => new(X, Y, Z);
    public Vec3f Mul(float factor) => Set(X * factor, Y * factor, Z * factor);

    public Vec3f Set(float x, float y, float z)
    {
        (X, Y, Z) = (x, y, z);
        return this;
    }

    public Vec3f RotatedCopy(float degrees)
    {
        var (cos, sin) = (MathF.Cos(degrees * MathF.PI / 180), MathF.Sin(degrees * MathF.PI / 180));
        return new(X * cos + Z * sin, Y, Z * cos - X * sin);
    }
}

public class Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
{
    public float X1 = x1, Y1 = y1, Z1 = z1, X2 = x2, Y2 = y2, Z2 = z2;
    public Vec3d Center => new((X1 + X2) / 2, (Y1 + Y2) / 2, (Z1 + Z2) / 2);
    public Cuboidf Clone() => new(X1, Y1, Z1, X2, Y2, Z2);

    public Cuboidf Translate(Vec3f offset)
    {
        (X1, Y1, Z1, X2, Y2, Z2) = (X1 + offset.X, Y1 + offset.Y, Z1 + offset.Z, X2 + offset.X, Y2 + offset.Y, Z2 + offset.Z);
        return this;
    }
}
