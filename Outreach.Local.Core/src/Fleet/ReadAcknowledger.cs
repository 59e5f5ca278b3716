namespace Outreach.Local.Core.Fleet;

/// <summary>
/// One box's acknowledgement checkpoint: the last record held with none missing before it.
/// </summary>
/// <remarks>
/// A record past a hole is held but not acknowledged, so the box sends the missing ones again.
/// A hole the box will not fill is stepped over once new records have kept coming for
/// <see cref="StepOverAfter"/>; the records in it are counted in <see cref="SteppedOver"/>.
/// </remarks>
public sealed class ReadAcknowledger
{
    /// <summary>How long a hole is waited on, while new records arrive past it, before it is stepped over.</summary>
    public static readonly TimeSpan StepOverAfter = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private readonly SortedSet<uint> _beyondHole = new();
    private uint? _held;
    private uint? _sent;
    private DateTimeOffset? _holeSeen;
    private bool _newSinceHoleSeen;
    private int _steppedOver;

    /// <summary>How many records have been stepped over in all.</summary>
    public int SteppedOver
    {
        get { lock (_gate) return _steppedOver; }
    }

    /// <summary>
    /// A record is held: new, or one the store already had. Only a new one shows the link is
    /// moving past a hole.
    /// </summary>
    public void Observe(uint recordNo, bool alreadyHeld)
    {
        lock (_gate)
        {
            // The first record after a start or a reset is where this box carries on from.
            if (_held is null || recordNo == _held + 1)
            {
                _held = recordNo;
                while (_beyondHole.Remove(_held.Value + 1)) _held++;
            }
            else if (recordNo > _held && _beyondHole.Add(recordNo) && !alreadyHeld && _holeSeen is not null)
            {
                _newSinceHoleSeen = true;
            }
        }
    }

    /// <summary>The record to acknowledge now, or null when nothing has moved since the last one.</summary>
    public uint? Due(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_beyondHole.Count == 0)
            {
                _holeSeen = null;
            }
            else if (_holeSeen is null)
            {
                _holeSeen = now;
                _newSinceHoleSeen = false;
            }
            else if (_newSinceHoleSeen && now - _holeSeen.Value >= StepOverAfter)
            {
                // The box has moved on and will not send these.
                var next = _beyondHole.Min;
                _steppedOver += (int)(next - _held!.Value - 1);
                _held = next;
                _beyondHole.Remove(next);
                while (_beyondHole.Remove(_held.Value + 1)) _held++;
                _holeSeen = _beyondHole.Count == 0 ? null : now;
                _newSinceHoleSeen = false;
            }

            if (_held is null || _held == _sent) return null;
            _sent = _held;
            return _held;
        }
    }

    /// <summary>Forgets what was held, as after the link dropped; the stepped-over count stays.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _beyondHole.Clear();
            _held = null;
            _sent = null;
            _holeSeen = null;
            _newSinceHoleSeen = false;
        }
    }
}
