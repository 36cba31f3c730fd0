/*
 * Keeps a start/stop frequency pair inside the device range [MinFrequency, MaxFrequency] with at
 * least MinSpan between them, and lets start, stop, center or span be changed one at a time. The
 * constructor throws on any inconsistent input, while the setters clamp or shift the request so
 * the pair stays usable. Start may lie above stop for a reversed sweep. SetCenterFrequency keeps
 * that direction, SetFrequencySpan takes it from the sign of the requested span, and the
 * start/stop setters may reverse it when a limit forces the partner to the other side. The setters
 * read and overwrite the same two properties, so each call works from the result of the previous
 * one.
 */
using SolbeLor.BaseMidLayer.Configuration;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;

internal class FrequencySettingsCalculator
{
    public double MinFrequency { get; }
    public double MaxFrequency { get; }

    public double StartFrequency { get; private set; }
    public double StopFrequency { get; private set; }
    /// <summary>
    /// Halves the absolute value of the sum, so it gives the midpoint whichever of start and stop
    /// is larger. Both are positive because the constructor requires them to be at least
    /// MinFrequency, which is above zero.
    /// </summary>
    public double CenterFrequency => Math.Abs(StartFrequency + StopFrequency) / 2;
    /// <summary>
    /// Negative for a reversed sweep; for example, start 30 and stop 10 give -20.
    /// </summary>
    public double FrequencySpan => StopFrequency - StartFrequency;
    public double MinSpan { get; }

    public FrequencySettingsCalculator(double minFrequency, double maxFrequency, double minSpan, double startFrequency,
        double stopFrequency)
    {
        if (minFrequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(minFrequency));

        if (maxFrequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxFrequency));

        if (minSpan <= 0)
            throw new ArgumentOutOfRangeException(nameof(minSpan));

        if (minFrequency > maxFrequency)
            throw new ArgumentOutOfRangeException(nameof(minFrequency), "minFrequency > maxFrequency");

        // The device range must be strictly wider than MinSpan, so a pair MinSpan apart always
        // fits between the limits and the setters can place one there.
        if (maxFrequency - minFrequency <= minSpan)
            throw new ArgumentOutOfRangeException(nameof(minFrequency),
                "maxFrequency - minFrequency <= minSpan");

        // Equal start and stop are rejected explicitly; the MinSpan check below catches values
        // that are close but not equal.
        if (startFrequency.Equals(stopFrequency))
            throw new ArgumentOutOfRangeException(nameof(startFrequency), "startFrequency == stopFrequency");

        if (startFrequency < minFrequency)
            throw new ArgumentOutOfRangeException(nameof(startFrequency), "startFrequency < minFrequency");

        if (startFrequency > maxFrequency)
            throw new ArgumentOutOfRangeException(nameof(startFrequency), "startFrequency > maxFrequency");

        if (stopFrequency < minFrequency)
            throw new ArgumentOutOfRangeException(nameof(stopFrequency), "stopFrequency < minFrequency");

        if (stopFrequency > maxFrequency)
            throw new ArgumentOutOfRangeException(nameof(stopFrequency), "stopFrequency > maxFrequency");

        if (Math.Abs(startFrequency - stopFrequency) < minSpan)
            throw new ArgumentOutOfRangeException(nameof(stopFrequency),
                "|startFrequency - stopFrequency| < minSpan");

        MinFrequency = minFrequency;
        MaxFrequency = maxFrequency;
        MinSpan = minSpan;

        StartFrequency = startFrequency;
        StopFrequency = stopFrequency;
    }

    /// <summary>
    /// Moves the sweep to the requested center at its current width, narrowing it symmetrically
    /// where a limit cuts it off. With limits 1..100, MinSpan 1 and sweep 10..30, center 95 first
    /// gives 85..105; stop is capped at 100 and start becomes 90, so the result is 90..100. Center
    /// 99.8 gives 99.6..100, which is narrower than MinSpan, so start moves to 99 and the result is
    /// no longer centered.
    /// </summary>
    public void SetCenterFrequency(double center)
    {
        var span = StopFrequency - StartFrequency;
        var direction = span > 0 ? 1d : -1d;
        var startFrequency = center - Math.Abs(span) / 2;
        var stopFrequency = center + Math.Abs(span) / 2;

        if (stopFrequency > MaxFrequency) // wenn angeforderte Stopfrequenz außerhalb der Gerätegrenzen liegt
        {
            stopFrequency = MaxFrequency; // Stopfrequenz wird auf max. Geräteintervall begrenzt
            startFrequency = center - Math.Abs(stopFrequency - center); // neue Startfrequenz wird bestimmt

            if (stopFrequency - startFrequency < MinSpan) // wenn es sich um einen Frequenzpunkt handelt
                startFrequency = stopFrequency - MinSpan; // Startfrequenz wird um minSpan verschoben
        }

        if (startFrequency < MinFrequency) // wenn angeforderte Startfrequenz außerhalb der Gerätegrenzen liegt
        {
            startFrequency = MinFrequency; // Startfrequenz wird auf min. Geräteintervall begrenzt
            stopFrequency = center + Math.Abs(startFrequency - center); // neue Stopfrequenz wird bestimmt

            if (stopFrequency - startFrequency < MinSpan) // wenn es sich um einen Frequenzpunkt handelt
                stopFrequency = startFrequency + MinSpan; // Stopfrequenz wird um minSpan verschoben
        }

        // The values were computed low to high, so a reversed sweep gets them swapped back to keep
        // its direction.
        StartFrequency = direction > 0 ? startFrequency : stopFrequency;
        StopFrequency = direction > 0 ? stopFrequency : startFrequency;
    }

    public void SetFrequencySpan(double span)
    {
        var center = (StopFrequency + StartFrequency) / 2;
        // Direction comes from the sign of the requested span, so a negative span reverses the
        // sweep; a zero span keeps the current direction.
        var direction =
            span == 0 ? StopFrequency - StartFrequency > 0 ? 1d : -1d :
            span > 0 ? 1d : -1d;
        var deviceRange = Math.Abs(MaxFrequency - MinFrequency);

        // The width is forced into [MinSpan, device range] before it is placed, so the edge shifts
        // below never have to shrink it. For example, span 0.2 with MinSpan 1 becomes 1, or -1
        // when the direction is reversed.
        if (Math.Abs(span) < MinSpan)
            span = direction * MinSpan;

        if (Math.Abs(span) > deviceRange)
            span = direction * deviceRange;

        var startFrequency = center - Math.Abs(span) / 2;
        var stopFrequency = center + Math.Abs(span) / 2;

        // A sweep that falls off one edge is slid inward at its full width rather than narrowed
        // around the center. With limits 1..100, center 20 and span 50, the raw -5..45 becomes
        // 1..51.
        if (startFrequency < MinFrequency)
        {
            startFrequency = MinFrequency;
            stopFrequency = Math.Min(startFrequency + Math.Abs(span), MaxFrequency);
        }

        if (stopFrequency > MaxFrequency)
        {
            stopFrequency = MaxFrequency;
            startFrequency = Math.Max(stopFrequency - Math.Abs(span), MinFrequency);
        }

        StartFrequency = direction > 0 ? startFrequency : stopFrequency;
        StopFrequency = direction > 0 ? stopFrequency : startFrequency;
    }

    /// <summary>
    /// Clamps the new start into the device range, then leaves stop where it is unless the two
    /// would be closer than MinSpan.
    /// </summary>
    public void SetStartFrequency(double startFrequency)
    {
        var direction = StopFrequency - StartFrequency > 0 ? 1d : -1d;
        var stopFrequency = StopFrequency;

        if (startFrequency < MinFrequency)
            startFrequency = MinFrequency;

        if (startFrequency > MaxFrequency)
            startFrequency = MaxFrequency;

        // Stop is pushed MinSpan past start in the current direction; if that leaves the range, it
        // goes to the other side and the sweep is reversed. With limits 1..100, MinSpan 1 and
        // sweep 10..30, start 29.5 gives stop 30.5. Start 150 is clamped to 100, stop 101 would be
        // out of range, so stop becomes 99.
        if (Math.Abs(stopFrequency - startFrequency) < MinSpan)
        {
            stopFrequency = startFrequency + direction * MinSpan;

            if (stopFrequency < MinFrequency)
                stopFrequency = startFrequency + MinSpan;

            if (stopFrequency > MaxFrequency)
                stopFrequency = startFrequency - MinSpan;
        }

        StopFrequency = stopFrequency;
        StartFrequency = startFrequency;
    }

    /// <summary>
    /// Mirrors SetStartFrequency: stop is clamped, and start is moved MinSpan away when the two get
    /// too close, switching sides if it would leave the range. With limits 1..100, MinSpan 1 and
    /// sweep 1.5..30, stop 0 is clamped to 1. Start 1-1=0 is below 1, so start becomes 2 and the
    /// sweep runs from 2 down to 1.
    /// </summary>
    public void SetStopFrequency(double stopFrequency)
    {
        var direction = StopFrequency - StartFrequency > 0 ? 1d : -1d;
        var startFrequency = StartFrequency;

        if (stopFrequency < MinFrequency)
            stopFrequency = MinFrequency;

        if (stopFrequency > MaxFrequency)
            stopFrequency = MaxFrequency;

        if (Math.Abs(startFrequency - stopFrequency) < MinSpan)
        {
            startFrequency = stopFrequency - direction * MinSpan;

            if (startFrequency < MinFrequency)
                startFrequency = stopFrequency + MinSpan;

            if (startFrequency > MaxFrequency)
                startFrequency = stopFrequency - MinSpan;
        }

        StopFrequency = stopFrequency;
        StartFrequency = startFrequency;
    }
}
