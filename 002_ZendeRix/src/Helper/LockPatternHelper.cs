using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Helper;

/// <summary>
/// Lock-pattern maths. A pattern is a grid of dots, lit in an agreed order to
/// form a shape like Android's screen lock. It is stored with the grid size up
/// front:  3:1-2-3-6-9-8 , 4:1-3-7-9 , 5:1-2-3-4-5.
/// Entries without a prefix are read as 3x3.
/// </summary>
public static class LockPatternHelper
{
    public const int MinGrid = 3;
    public const int MaxGrid = 5;

    public static int DotCount(int grid) => Clamp(grid) * Clamp(grid);

    public static int Clamp(int grid) => grid < MinGrid ? MinGrid : grid > MaxGrid ? MaxGrid : grid;

    /// <summary>Grid size from a stored value - no prefix at all reads as 3x3.</summary>
    public static int ParseGrid(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return MinGrid;
        var colon = value.IndexOf(':');
        // A leading colon or a non-numeric prefix falls back to 3x3, and an out-of-range prefix is
        // clamped, so "9:1-2" reads as 5x5.
        return colon > 0 && int.TryParse(value[..colon].Trim(), out var g) ? Clamp(g) : MinGrid;
    }

    /// <summary>
    /// Dots from a stored pattern - "4:1-2-3", or old "1-2-3". Accepts "-", ",", ">" or
    /// spaces as separators. Unknown, repeated or out-of-grid values are ignored.
    /// </summary>
    public static List<int> Parse(string value)
    {
        var result = new List<int>();
        if (string.IsNullOrWhiteSpace(value)) return result;

        int count = DotCount(ParseGrid(value));
        var colon = value.IndexOf(':');
        var body = colon > 0 ? value.Substring(colon + 1) : value;

        foreach (var p in body.Split(new[] { '-', ',', ' ', '>' }, System.StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(p.Trim(), out var d) && d >= 1 && d <= count && !result.Contains(d))
                result.Add(d);
        return result;
    }

    /// <summary>Dots -> the storable string, in draw order. "" when there are none.</summary>
    public static string Format(int grid, IEnumerable<int> dots)
    {
        var body = string.Join("-", dots);
        return body.Length == 0 ? "" : $"{Clamp(grid)}:{body}";
    }

    /// <summary>A readable label such as "4x4: 1-2-3" - empty when nothing is drawn.</summary>
    public static string Describe(string value)
    {
        var dots = Parse(value);
        if (dots.Count == 0) return "";
        int g = ParseGrid(value);
        return $"{g}x{g}: {string.Join("-", dots)}";
    }

    /// <summary>
    /// Dots that a line from one dot to another passes straight over, in path order -
    /// e.g. 1 then 3 on a 3x3 grid passes over 2. Empty when no dot sits evenly on the way.
    /// </summary>
    public static List<int> DotsBetween(int from, int to, int grid)
    {
        var result = new List<int>();
        int g = Clamp(grid);
        int count = g * g;
        if (from < 1 || from > count || to < 1 || to > count || from == to) return result;

        // Dots are numbered 1-based, row by row: on 4x4, dot 6 is row 1, column 1.
        int r1 = (from - 1) / g, c1 = (from - 1) % g;
        int r2 = (to - 1) / g, c2 = (to - 1) % g;
        int dr = r2 - r1, dc = c2 - c1;

        // A dot is straddled only when the line drops rows and shifts columns by a whole
        // number of equal steps at once.
        int step = Gcd(System.Math.Abs(dr), System.Math.Abs(dc));
        if (step <= 1) return result; // adjacent dots, or no lattice point between them

        // Unit step toward the end dot. On 3x3, 1 to 9 gives dr=2, dc=2, step 2, so sr=1, sc=1,
        // and i=1 yields (0+1)*3+(0+1)+1 = 5.
        int sr = dr / step, sc = dc / step;
        for (int i = 1; i < step; i++)
            result.Add((r1 + sr * i) * g + (c1 + sc * i) + 1);
        return result;
    }

    /// <summary>
    /// Gcd(n, 0) is n, so a straight row or column move such as 1 to 3 (dr=0, dc=2) still gets step
    /// 2. Both arguments are never zero together, because from equals to is rejected first.
    /// </summary>
    static int Gcd(int a, int b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return a;
    }

    /// <summary>
    /// Grids offered by the company setting, from entries such as "3x3", "4x4", "5x5";
    /// entries outside 3..5 - or nothing at all - leave just the default 3x3.
    /// </summary>
    public static List<int> AllowedGrids(IEnumerable<string> options)
    {
        var grids = new List<int>();
        foreach (var raw in (options ?? Enumerable.Empty<string>()))
            if (!string.IsNullOrWhiteSpace(raw) &&
                int.TryParse(raw.Trim().Split(new[] { 'x', 'X' })[0].Trim(), out var g) &&
                g >= MinGrid && g <= MaxGrid && !grids.Contains(g))
                grids.Add(g);
        grids.Sort();
        // Callers always get at least one grid.
        return grids.Count > 0 ? grids : new List<int> { MinGrid };
    }

    /// <summary>The company-setting label for a grid - "4x4".</summary>
    public static string GridOptionName(int grid) => $"{Clamp(grid)}x{Clamp(grid)}";
}
