namespace ScreenShh.Core;

/// <summary>
/// Lets one capture or recording operation run at a time; TryEnter is false while another holds it.
/// </summary>
public sealed class OperationGate
{
    private int _busy;

    public bool IsBusy => Volatile.Read(ref _busy) != 0;

    public bool TryEnter() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

    public void Exit() => Volatile.Write(ref _busy, 0);
}
