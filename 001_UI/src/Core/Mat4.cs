/*
 * Builds affine transforms from translation, scale, axis-angle, quaternion and 3x3 data, composes
 * them with operator * and applies them to Godot points, converting to float only in
 * TransformPoint. Every factory starts from Identity, so the bottom row stays 0, 0, 0, 1.
 */
using Godot;

namespace EvneVik.Core;

// matrizes 4x4 em double: a Transform3D do Godot (float) perde precisao com
// coordenadas longe da origem do mapa. Colunas em M0..M3, M4..M7, M8..M11, M12..M15.
public struct Mat4
{
    /// <summary>
    /// The element at row r, column c is M[c*4 + r].
    /// </summary>
    public double M0, M1, M2, M3, M4, M5, M6, M7, M8, M9, M10, M11, M12, M13, M14, M15;

    public static Mat4 Identity => new Mat4 { M0 = 1, M5 = 1, M10 = 1, M15 = 1 };

    // a * b na ordem da matematica convencional (b aplicado primeiro, depois a)
    public static Mat4 operator *(in Mat4 a, in Mat4 b) => new Mat4
    {
        M0 = b.M0 * a.M0 + b.M1 * a.M4 + b.M2 * a.M8 + b.M3 * a.M12,
        M1 = b.M0 * a.M1 + b.M1 * a.M5 + b.M2 * a.M9 + b.M3 * a.M13,
        M2 = b.M0 * a.M2 + b.M1 * a.M6 + b.M2 * a.M10 + b.M3 * a.M14,
        M3 = b.M0 * a.M3 + b.M1 * a.M7 + b.M2 * a.M11 + b.M3 * a.M15,
        M4 = b.M4 * a.M0 + b.M5 * a.M4 + b.M6 * a.M8 + b.M7 * a.M12,
        M5 = b.M4 * a.M1 + b.M5 * a.M5 + b.M6 * a.M9 + b.M7 * a.M13,
        M6 = b.M4 * a.M2 + b.M5 * a.M6 + b.M6 * a.M10 + b.M7 * a.M14,
        M7 = b.M4 * a.M3 + b.M5 * a.M7 + b.M6 * a.M11 + b.M7 * a.M15,
        M8 = b.M8 * a.M0 + b.M9 * a.M4 + b.M10 * a.M8 + b.M11 * a.M12,
        M9 = b.M8 * a.M1 + b.M9 * a.M5 + b.M10 * a.M9 + b.M11 * a.M13,
        M10 = b.M8 * a.M2 + b.M9 * a.M6 + b.M10 * a.M10 + b.M11 * a.M14,
        M11 = b.M8 * a.M3 + b.M9 * a.M7 + b.M10 * a.M11 + b.M11 * a.M15,
        M12 = b.M12 * a.M0 + b.M13 * a.M4 + b.M14 * a.M8 + b.M15 * a.M12,
        M13 = b.M12 * a.M1 + b.M13 * a.M5 + b.M14 * a.M9 + b.M15 * a.M13,
        M14 = b.M12 * a.M2 + b.M13 * a.M6 + b.M14 * a.M10 + b.M15 * a.M14,
        M15 = b.M12 * a.M3 + b.M13 * a.M7 + b.M14 * a.M11 + b.M15 * a.M15,
    };

    /// <summary>
    /// Translation fills the last column: Translation(5,0,0) * Scaling(2,2,2) takes (1,0,0) to
    /// (2,0,0) and then to (7,0,0).
    /// </summary>
    public static Mat4 Translation(double x, double y, double z)
    { var m = Identity; m.M12 = x; m.M13 = y; m.M14 = z; return m; }

    public static Mat4 Scaling(double x, double y, double z)
    { var m = Identity; m.M0 = x; m.M5 = y; m.M10 = z; return m; }

    // rotacao em volta de um eixo (Rodrigues)
    public static Mat4 AxisAngle(double angle, double x, double y, double z)
    {
        // A near-zero axis yields Identity instead of dividing by zero. Any other axis is
        // normalized, so its length doesn't matter.
        double len = System.Math.Sqrt(x * x + y * y + z * z);
        if (len < 1e-6) return Identity;
        x /= len; y /= len; z /= len;
        // For RotZ(pi/2), s = 1, c = 0 and t = 1, so M0 = 0, M1 = 1, M4 = -1 and M5 = 0, and
        // (1,0,0) becomes (0,1,0).
        double s = System.Math.Sin(angle), c = System.Math.Cos(angle), t = 1 - c;
        var m = Identity;
        m.M0 = x * x * t + c;     m.M1 = y * x * t + z * s;  m.M2 = z * x * t - y * s;
        m.M4 = x * y * t - z * s; m.M5 = y * y * t + c;      m.M6 = z * y * t + x * s;
        m.M8 = x * z * t + y * s; m.M9 = y * z * t - x * s;  m.M10 = z * z * t + c;
        return m;
    }

    public static Mat4 RotX(double a) => AxisAngle(a, 1, 0, 0);
    public static Mat4 RotY(double a) => AxisAngle(a, 0, 1, 0);
    public static Mat4 RotZ(double a) => AxisAngle(a, 0, 0, 1);

    // quaternion (normalizado) na matriz 4x4
    public static Mat4 FromQuat(double x, double y, double z, double w)
    {
        double mag = System.Math.Sqrt(x * x + y * y + z * z + w * w);
        // Normalizing keeps the result a pure rotation. A zero quaternion skips this step, and
        // since every product is then 0, it gives Identity.
        if (mag > 1e-9) { x /= mag; y /= mag; z /= mag; w /= mag; }
        double x2 = x + x, y2 = y + y, z2 = z + z;
        double xx = x * x2, xy = x * y2, xz = x * z2;
        double yy = y * y2, yz = y * z2, zz = z * z2;
        double wx = w * x2, wy = w * y2, wz = w * z2;
        var m = Identity;
        m.M0 = 1 - (yy + zz); m.M1 = xy + wz;     m.M2 = xz - wy;
        m.M4 = xy - wz;       m.M5 = 1 - (xx + zz); m.M6 = yz + wx;
        m.M8 = xz + wy;       m.M9 = yz - wx;     m.M10 = 1 - (xx + yy);
        return m;
    }

    public static Mat4 FromMat3(float[] m3)
    {
        // m3 holds three consecutive columns, with m3[0..2] as the first, and must have at least
        // nine entries. Translation stays zero.
        var m = Identity;
        m.M0 = m3[0]; m.M1 = m3[1]; m.M2 = m3[2];
        m.M4 = m3[3]; m.M5 = m3[4]; m.M6 = m3[5];
        m.M8 = m3[6]; m.M9 = m3[7]; m.M10 = m3[8];
        return m;
    }

    /// <summary>
    /// Treats the point as w = 1 and ignores the bottom row, so no perspective divide happens.
    /// </summary>
    public Vector3 TransformPoint(Vector3 v) => new Vector3(
        (float)(M0 * v.X + M4 * v.Y + M8 * v.Z + M12),
        (float)(M1 * v.X + M5 * v.Y + M9 * v.Z + M13),
        (float)(M2 * v.X + M6 * v.Y + M10 * v.Z + M14));

    // determinante da parte 3x3
    public double Determinant3 =>
        M0 * (M5 * M10 - M6 * M9) - M4 * (M1 * M10 - M2 * M9) + M8 * (M1 * M6 - M2 * M5);
}
