using AppKit;
using CoreGraphics;

namespace Eldalia.Mac.Ui;

// The time-remaining strip dropping toward the next code — a green bar over a
// pale trough (time-based pads only, so `Maximum = period`).
public sealed class CountdownBar : NSView
{
    private double _value;
    private double _maximum = 30;

    public double Value { get => _value; set { _value = value; NeedsDisplay = true; } }
    public double Maximum { get => _maximum; set { _maximum = value; NeedsDisplay = true; } }

    public override CGSize IntrinsicContentSize => new(NSView.NoIntrinsicMetric, 6);

    public override void DrawRect(CGRect dirtyRect)
    {
        var track = new CGRect(0, (Bounds.Height - 4) / 2, Bounds.Width, 4);
        Brand.Surface200.SetFill();
        NSBezierPath.FromRoundedRect(track, 2, 2).Fill();

        double fraction = _maximum <= 0 ? 0 : Math.Clamp(_value / _maximum, 0, 1);
        if (fraction > 0)
        {
            Brand.Green700.SetFill();
            NSBezierPath.FromRoundedRect(new CGRect(0, track.Y, Bounds.Width * fraction, 4), 2, 2).Fill();
        }
    }
}
