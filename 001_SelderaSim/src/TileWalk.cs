using System;

namespace Seldera.Sim;

/// <summary>
/// March along a ray one tile at a time, telling you which tile it is in and at what travel distance it entered.
/// </summary>
public struct TileWalk
{
    /// <summary>Largest perpendicular distance from the ray's line at which a tile centre still counts as touched.</summary>
    public const double SolidHalfWidth = 0.5;

    private readonly V2 _from, _dir;
    private readonly double _length, _stepX, _stepY;
    private readonly int _dx, _dy;
    private double _nextX, _nextY;     // along the ray, to the next vertical / horizontal tile boundary
    private int _x, _y;
    private bool _started;

    public TileWalk(V2 from, V2 dir, double length)
    {
        _from = from; _dir = dir; _length = length;
        // Floor rather than a cast alone, so negative coordinates land in the right tile: -0.5
        // gives -1.
        _x = (int)Math.Floor(from.X);
        _y = (int)Math.Floor(from.Y);
        _dx = Math.Sign(dir.X); _dy = Math.Sign(dir.Y);
        // The ray parameter between successive vertical boundaries: a dir.X of 0.5 gives 2. It is
        // infinite when the ray never crosses one.
        _stepX = _dx == 0 ? double.PositiveInfinity : 1 / Math.Abs(dir.X);
        _stepY = _dy == 0 ? double.PositiveInfinity : 1 / Math.Abs(dir.Y);
        // The first boundary ahead is x+1 when moving right and x when moving left.
        _nextX = _dx == 0 ? double.PositiveInfinity : ((_dx > 0 ? _x + 1 : _x) - from.X) / dir.X;
        _nextY = _dy == 0 ? double.PositiveInfinity : ((_dy > 0 ? _y + 1 : _y) - from.Y) / dir.Y;
    }

    /// <summary>
    /// Next tile the ray passes through whose centre lies within <see cref="SolidHalfWidth"/> of the ray's line.
    /// </summary>
    public bool Next(out int x, out int y, out double at)
    {
        while (NextTouched(out x, out y, out at))
        {
            var path = new V2(x + 0.5 - _from.X, y + 0.5 - _from.Y);
            // The cross product equals the centre's distance from the line only when _dir has unit
            // length.
            if (Math.Abs(path.X * _dir.Y - path.Y * _dir.X) <= SolidHalfWidth + 1e-9) return true;
        }
        return false;
    }

    private bool NextTouched(out int x, out int y, out double at)
    {
        // The first call reports the starting tile at distance 0 without stepping.
        if (!_started) { _started = true; at = 0; }
        else if (_nextX < _nextY) { at = _nextX; _x += _dx; _nextX += _stepX; }
        else { at = _nextY; _y += _dy; _nextY += _stepY; }
        (x, y) = (_x, _y);
        // Stops once the crossing lies past the length. On a tie X is not smaller, so a corner
        // steps Y before X.
        return at <= _length;
    }
}
