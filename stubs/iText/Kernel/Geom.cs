// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Geom.
// No Path or Point here, so System.IO.Path stays unambiguous for files that import this namespace.
namespace iText.Kernel.Geom;

public class Rectangle
{
    private readonly float _x, _y, _width, _height;

    public Rectangle(float x, float y, float width, float height)
    {
        _x = x; _y = y; _width = width; _height = height;
    }

    public float GetX() => _x;
    public float GetY() => _y;
    public float GetLeft() => _x;
    public float GetBottom() => _y;
    public float GetWidth() => _width;
    public float GetHeight() => _height;

    /// <summary>True when any part of the segment lies inside the rectangle (Liang–Barsky clipping).</summary>
    internal bool IntersectsLine(float x1, float y1, float x2, float y2)
    {
        float dx = x2 - x1, dy = y2 - y1, t0 = 0f, t1 = 1f;
        float[] p = { -dx, dx, -dy, dy };
        float[] q = { x1 - _x, _x + _width - x1, y1 - _y, _y + _height - y1 };
        for (int i = 0; i < 4; i++)
        {
            if (p[i] == 0) { if (q[i] < 0) return false; continue; }
            float t = q[i] / p[i];
            if (p[i] < 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
            if (t0 > t1) return false;
        }
        return true;
    }
}

public class Vector
{
    private readonly float[] _vals;

    internal Vector(float x, float y) => _vals = new[] { x, y, 1f };

    /// <summary>0 = x, 1 = y.</summary>
    public float Get(int index) => _vals[index];
}

public class LineSegment
{
    private readonly Vector _start, _end;

    internal LineSegment(Vector start, Vector end)
    {
        _start = start; _end = end;
    }

    public Vector GetStartPoint() => _start;
    public Vector GetEndPoint() => _end;
}

/// <summary>Affine matrix kept as 3×3 row-major: 0=a 1=b 3=c 4=d 6=e 7=f.</summary>
public class Matrix
{
    private readonly float[] _vals;

    internal Matrix(float a, float b, float c, float d, float e, float f)
        => _vals = new[] { a, b, 0f, c, d, 0f, e, f, 1f };

    public float Get(int index) => _vals[index];

    /// <summary>this × by, as PDF concatenates a new matrix in front of the current one.</summary>
    internal Matrix Multiply(Matrix by)
    {
        float[] m = _vals, n = by._vals;
        return new Matrix(
            m[0] * n[0] + m[1] * n[3], m[0] * n[1] + m[1] * n[4],
            m[3] * n[0] + m[4] * n[3], m[3] * n[1] + m[4] * n[4],
            m[6] * n[0] + m[7] * n[3] + n[6], m[6] * n[1] + m[7] * n[4] + n[7]);
    }
}
