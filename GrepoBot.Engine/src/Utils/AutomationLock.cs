namespace GrepoBot.Engine.Utils;

public sealed class AutomationLock(bool isLocked)
{
    public static AutomationLock Instance { get; } = new(true);
    
    private readonly Lock _sync = new();
    private readonly Dictionary<object, Action> _deferredStarts = new(ReferenceEqualityComparer.Instance);
    private readonly List<object> _deferredOrder = [];

    private bool _isLocked = isLocked;

    public bool IsLocked
    {
        get
        {
            using var scope = _sync.EnterScope();
            return _isLocked;
        }
    }

    public void Lock()
    {
        using var scope = _sync.EnterScope();
        _isLocked = true;
    }

    public IReadOnlyList<Action> Unlock()
    {
        using var scope = _sync.EnterScope();
        _isLocked = false;

        var starts = _deferredOrder.Select(owner => _deferredStarts[owner]).ToList();

        _deferredStarts.Clear();
        _deferredOrder.Clear();

        return starts;
    }

    public bool TryEnter(object owner, Action start)
    {
        using var scope = _sync.EnterScope();

        if (!_isLocked)
            return true;

        Defer(owner, start);
        return false;
    }

    public void Defer(object owner, Action start)
    {
        using var scope = _sync.EnterScope();

        if (_deferredStarts.TryAdd(owner, start))
            _deferredOrder.Add(owner);
    }
}
