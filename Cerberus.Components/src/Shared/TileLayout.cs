namespace Cerberus.Components.Shared;

/// <summary>
/// Grid placement for a tile. Positions are 0-based.
/// </summary>
public sealed record TilePlacement(int Row, int Column, int ColumnSpan);

/// <summary>
/// Resolves a flat tile list into a grid. Placement depends on the <i>count</i>,
/// never tile content.
/// </summary>
public sealed record TileLayout(
    int Count,
    int Columns,
    int Rows,
    IReadOnlyList<TilePlacement> Placements)
{
    /// <summary>
    /// Balanced grid: ceil(sqrt(count)) columns, rows derived. The final row
    /// stretches its last tile to fill — permanent empty cells read as broken.
    /// </summary>
    public static TileLayout For(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        if (count == 0)
        {
            return new TileLayout(0, 0, 0, []);
        }

        var columns = 1;
        // Smallest column count whose square covers the count: 5 tiles give 3 columns, 9 give 3,
        // 10 give 4.
        while (columns * columns < count)
        {
            columns++;
        }

        // Integer ceiling of count / columns: 5 tiles in 3 columns need 2 rows.
        var rows = (count + columns - 1) / columns;
        var placements = new TilePlacement[count];

        for (var index = 0; index < count; index++)
        {
            var column = index % columns;
            var isLast = index == count - 1;
            // Only the last tile stretches, across the rest of its row: with 5 tiles in 3 columns
            // it sits at column 1 and spans 2.
            var span = isLast ? columns - column : 1;

            placements[index] = new TilePlacement(index / columns, column, span);
        }

        return new TileLayout(count, columns, rows, placements);
    }

    /// <summary>
    /// Number of rows the column gutter after column <paramref name="gutter"/> runs
    /// through. When the stretched last tile covers that gutter, the final row is
    /// not crossed.
    /// </summary>
    public int RowsCrossedByColumnGutter(int gutter)
    {
        // Placements is non-empty only for a count above zero, so this throws on the empty layout.
        var lastRow = Placements[^1];
        // The span minus one excludes the tile's right edge; a gutter at that edge still runs
        // through the final row.
        var reachesGutter = lastRow.Column <= gutter && gutter < lastRow.Column + lastRow.ColumnSpan - 1;

        return reachesGutter ? Rows - 1 : Rows;
    }
}
