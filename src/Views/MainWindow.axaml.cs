/*
 * Draws a time-series chart from history points that the MainViewModel raises through its
 * GraphUpdated event, and it handles the refresh button and the closing of the window. The window
 * resubscribes whenever DataContext changes, so only the current view model drives the chart. Each
 * redraw is queued on the UI thread before the plot is rebuilt.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DSLStatsNg.Core.History;
using DSLStatsNg.Desktop.ViewModels;

namespace DSLStatsNg.Desktop.Views;

public partial class MainWindow : Window
{
    private MainViewModel? _viewModel;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => AttachViewModel();
    }

    private void AttachViewModel()
    {
        // Unsubscribing the previous view model stops a replaced DataContext from still redrawing
        // this window.
        if (_viewModel is not null)
        {
            _viewModel.GraphUpdated -= OnGraphUpdated;
        }

        _viewModel = DataContext as MainViewModel;

        if (_viewModel is not null)
        {
            _viewModel.GraphUpdated += OnGraphUpdated;
        }
    }

    private void OnGraphUpdated(object? sender, IReadOnlyList<HistoryPoint> points)
    {
        // Post queues the redraw on the UI thread, so the handler still works if the event is
        // raised from another thread.
        Dispatcher.UIThread.Post(() => DrawGraph(points));
    }

    private void DrawGraph(IReadOnlyList<HistoryPoint> points)
    {
        var plot = Plot.Plot;
        plot.Clear();

        // Points with no value are skipped. If none remain, only the title and autoscale are
        // applied to the cleared plot.
        var valuePoints = points.Where(point => point.Value.HasValue).ToList();

        if (valuePoints.Count > 0)
        {
            // ToOADate turns each timestamp into a double day count, which DateTimeTicksBottom
            // then labels as dates.
            var xs = valuePoints.Select(point => point.Timestamp.ToOADate()).ToArray();
            var ys = valuePoints.Select(point => point.Value!.Value).ToArray();

            var scatter = plot.Add.Scatter(xs, ys);
            scatter.LegendText = _viewModel?.SelectedMetric?.Label ?? "Metric";
            // Zero-size markers draw only the connecting line.
            scatter.MarkerSize = 0;

            plot.Axes.DateTimeTicksBottom();
        }

        plot.Title(_viewModel?.SelectedMetric?.Label ?? "No data");
        plot.Axes.AutoScale();
        Plot.Refresh();
    }

    private async void OnRefreshGraphClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            await _viewModel.RefreshGraphAsync();
        }
    }

    protected override async void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        if (_viewModel is not null)
        {
            await _viewModel.DisposeAsync();
        }
    }
}
