// Local stand-in for LiveCharts' Avalonia controls (the served package does not run under Avalonia 12):
// a cartesian chart control drawn through LiveChartsCore's SKCartesianChart.
using System.Collections;
using Avalonia;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.Avalonia;

public class CartesianChart : ChartControl
{
    public static readonly StyledProperty<IEnumerable<ICartesianAxis>?> XAxesProperty =
        AvaloniaProperty.Register<CartesianChart, IEnumerable<ICartesianAxis>?>(nameof(XAxes));

    public static readonly StyledProperty<IEnumerable<ICartesianAxis>?> YAxesProperty =
        AvaloniaProperty.Register<CartesianChart, IEnumerable<ICartesianAxis>?>(nameof(YAxes));

    /// <summary>Accepted and handed on; the drawn picture does not pan or zoom.</summary>
    public static readonly StyledProperty<ZoomAndPanMode> ZoomModeProperty =
        AvaloniaProperty.Register<CartesianChart, ZoomAndPanMode>(nameof(ZoomMode));

    private readonly SKCartesianChart _chart;

    public CartesianChart() : this(new SKCartesianChart())
    {
    }

    private CartesianChart(SKCartesianChart chart) : base(chart) => _chart = chart;

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? YAxes
    {
        get => GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }

    public ZoomAndPanMode ZoomMode
    {
        get => GetValue(ZoomModeProperty);
        set => SetValue(ZoomModeProperty, value);
    }

    protected override IEnumerable<IEnumerable?> Sources => [Series, XAxes, YAxes];

    protected override void Apply()
    {
        _chart.Series = Series ?? [];
        _chart.XAxes = XAxes ?? [new Axis()];
        _chart.YAxes = YAxes ?? [new Axis()];
        _chart.ZoomMode = ZoomMode;
    }
}
