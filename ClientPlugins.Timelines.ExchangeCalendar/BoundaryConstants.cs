namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Days added on each side of the window when items are fetched, so items that cross its edges
/// in another time zone are still returned; they are clipped back to the window afterwards.
/// </summary>
public static class BoundaryConstants
{
    public const int FromDateExpansionInDays = -1;
    public const int ToDateExpansionInDays = 1;
}
