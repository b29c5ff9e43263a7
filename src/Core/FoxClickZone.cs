namespace ObviZo.Core;

/// <summary>
/// Tells which part of the fox a click hit, from its position relative to the fox's box.
/// Clicks outside the box, or on an empty box, count as body.
/// </summary>
public static class FoxClickZone
{
    public static FoxClickPart Classify(double x, double y, double width, double height)
    {
        if (width <= 0d || height <= 0d)
        {
            return FoxClickPart.Body;
        }

        // Normalising by the box size makes the zones hold at any scale of the fox.
        double nx = x / width;
        double ny = y / height;
        // Edges at exactly 0 or 1 still count as inside.
        if (nx is < 0 or > 1 || ny is < 0 or > 1)
        {
            return FoxClickPart.Body;
        }

        // Head: 24–56% down, 32–68% across.
        if (ny >= 0.24 && ny < 0.56 && nx >= 0.32 && nx <= 0.68)
        {
            return FoxClickPart.Head;
        }

        // Tail: low on the left, 70–86% down, 14–38% across.
        if (ny >= 0.70 && ny < 0.86 && nx >= 0.14 && nx < 0.38)
        {
            return FoxClickPart.Tail;
        }

        // Default: body.
        return FoxClickPart.Body;
    }
}
