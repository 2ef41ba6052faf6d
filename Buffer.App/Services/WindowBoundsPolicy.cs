using System.Windows;

namespace Buffer.App.Services;

/// <summary>
/// Представляет видимость прямоугольника окна в физических координатах рабочих областей мониторов.
/// </summary>
internal static class WindowBoundsPolicy
{
    /// <summary>
    /// Проверяет видимость укороченного заголовка устойчивой части окна на любом мониторе.
    /// </summary>
    /// <param name="physicalWindow">Физические координаты окна.</param>
    /// <param name="physicalWorkAreas">Физические координаты рабочих областей.</param>
    /// <param name="scaleX">Горизонтальный масштаб DPI.</param>
    /// <param name="scaleY">Вертикальный масштаб DPI.</param>
    public static bool HasVisibleTitle(
        Rect physicalWindow,
        IReadOnlyList<Rect> physicalWorkAreas,
        double scaleX = 1,
        double scaleY = 1)
    {
        // Empty or zero-size windows never count as visible.
        if (physicalWindow.IsEmpty || physicalWindow.Width <= 0 ||
            physicalWindow.Height <= 0)
            return false;
        // Достаточно видимой заголовочной полосы, даже если само окно
        // частично вынесено за пределы какого-либо края Virtual Desktop.
        var title = new Rect(
            physicalWindow.Left,
            physicalWindow.Top,
            physicalWindow.Width,
            Math.Min(45 * scaleY, physicalWindow.Height));
        // The strip is 45 px times scaleY, capped at the window height, e.g. 67.5 px at 1.5. One
        // work area must hold 80x20 scaled pixels of it by itself; slivers on two monitors are not
        // added together.
        return physicalWorkAreas.Any(work =>
        {
            var visible = Rect.Intersect(work, title);
            return !visible.IsEmpty && visible.Width >= 80 * scaleX &&
                visible.Height >= 20 * scaleY;
        });
    }

    /// <summary>
    /// Выполняет внутреннюю операцию Verify.
    /// </summary>
    public static Dictionary<string, bool> Verify()
    {
        // Заголовок доступен ровно достаточными 80x20 физических пикселями
        // даже в монитор с ненулевым Y и отрицательной X-координатой.
        var primary = new Rect(0, 0, 1920, 1040);
        var leftMonitor = new Rect(-1600, 100, 1600, 860);
        Rect[] layout = [primary, leftMonitor];
        Dictionary<string, bool> result = [];
        result["title_on_primary_visible"] = HasVisibleTitle(new Rect(20, 20, 550, 790), layout);
        result["negative_origin_monitor_visible"] = HasVisibleTitle(new Rect(-1500, 140, 550, 700), layout);
        result["removed_monitor_rejected"] = !HasVisibleTitle(new Rect(-1500, 140, 550, 700), [primary]);
        // The title spans y -600 to -555, above both work areas.
        result["virtual_desktop_gap_rejected"] = !HasVisibleTitle(new Rect(-1500, -600, 550, 400), layout);
        // Only 30 px of the title (1890 to 1920) lies on the primary, below the 80 px minimum.
        result["thin_title_fragment_rejected"] = !HasVisibleTitle(new Rect(1890, 20, 550, 790), layout);
        result["dpi_150_percent_visible"] =
            HasVisibleTitle(new Rect(20, 20, 825, 1000), layout, 1.5, 1.5);
        result["dpi_200_percent_title_threshold"] =
            !HasVisibleTitle(new Rect(1800, 20, 1100, 1000), layout, 2.0, 2.0);
        return result;
    }
}
