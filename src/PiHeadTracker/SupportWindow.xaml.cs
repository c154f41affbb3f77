using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Security;
using PiHeadTracker.Core;

namespace PiHeadTracker;

// The checklist (refreshed every second while open) with a button for each row that offers a fix,
// the help topics, and a button that copies the diagnostics report.
public partial class SupportWindow : Window
{
    private readonly HeadTracker _tracker;
    private readonly AppSettings _settings;
    private readonly GameDetector? _output;
    private readonly Action<StatusCode> _runAction;
    private List<ReportLine> _checks = new();

    public SupportWindow(HeadTracker tracker, AppSettings settings, GameDetector? output, Action<StatusCode> runAction)
    {
        _tracker = tracker;
        _settings = settings;
        _output = output;
        _runAction = runAction;
        InitializeComponent();
        Localizer.Localize(this);
        BuildHelp();
        Refresh();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Rows are rebuilt on each tick, except while the left mouse button is down, so a click in
        // progress is not cut off by a rebuild.
        timer.Tick += (_, _) => { if (System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Released) Refresh(); };
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    private void Refresh()
    {
        _checks = ReportBuilder.BuildChecklist(_tracker.GetSnapshot(), _settings, _output, ReportBuilder.FindRunningApps());
        Checklist.Children.Clear();
        foreach (var line in _checks)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new Ellipse
            {
                Width = 10, Height = 10, Margin = new Thickness(0, 4, 10, 0), VerticalAlignment = VerticalAlignment.Top,
                Fill = (Brush)FindResource(LevelBrush(line.Level())),
            });
            if (line.ActionText() is { } text) row.Children.Add(ActionButton(text, line.Action()));
            var texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = line.Title(), FontWeight = FontWeights.SemiBold });
            texts.Children.Add(new TextBlock { Text = line.Message(), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TextDim") });
            row.Children.Add(texts);
            Checklist.Children.Add(row);
        }
    }

    private void BuildHelp()
    {
        foreach (var section in ReportBuilder.HelpSections)
        {
            Help.Children.Add(new TextBlock { Text = section.Title(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
            Help.Children.Add(new TextBlock { Text = section.Intro(), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TextDim") });
            foreach (var item in section.Items())
            {
                var row = new DockPanel { Margin = new Thickness(12, 6, 0, 0) };
                if (item.ActionText() is { } text) row.Children.Add(ActionButton(text, item.Action()));
                row.Children.Add(new TextBlock { Text = item.Text(), TextWrapping = TextWrapping.Wrap });
                Help.Children.Add(row);
            }
        }
    }

    private Button ActionButton(string text, StatusCode action)
    {
        var button = new Button { Content = text, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(button, Dock.Right);
        button.Click += (_, _) => _runAction(action);
        return button;
    }

    private static string LevelBrush(CurveType level) => level switch
    {
        CurveType.Default => "Green",
        CurveType.Custom => "TextDim",
        CurveType.Fixed => "Amber",
        _ => "Accent",
    };

    // BuildReportText puts a placeholder in for a null device description.
    private void Copy_Click(object sender, RoutedEventArgs e) =>
        Clipboard.SetText(ReportBuilder.BuildReportText(_tracker.GetSnapshot(), _tracker.DeviceDescription!, _settings, _checks));

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
