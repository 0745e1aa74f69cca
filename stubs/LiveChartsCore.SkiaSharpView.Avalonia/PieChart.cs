// Local stand-in for LiveCharts' Avalonia controls (the served package does not run under Avalonia 12):
// a pie/doughnut chart control drawn through LiveChartsCore's SKPieChart.
using System.Collections;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.Avalonia;

public class PieChart : ChartControl
{
    private readonly SKPieChart _chart;

    public PieChart() : this(new SKPieChart())
    {
    }

    private PieChart(SKPieChart chart) : base(chart) => _chart = chart;

    protected override IEnumerable<IEnumerable?> Sources => [Series];

    protected override void Apply() => _chart.Series = Series ?? [];
}
