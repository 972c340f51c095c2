/*
 * Tracks one session at a time through Recording, Finalizing, Inserting and back to Idle, and tags
 * each session with an increasing id. Callers pass their id to Move or Current, so work from a
 * session replaced by Cancel, Fail or a new Begin is refused.
 */
namespace MixVoice {
internal sealed class SessionStateMachine
{
    public SessionState State { get; private set; }
    public long Id { get; private set; }
    public long Begin()
    {
        if (State != SessionState.Idle && State != SessionState.Cancelled && State != SessionState.Error)
            throw new System.InvalidOperationException();
        Id++;
        State = SessionState.Recording;
        return Id;
    }
    public bool Move(long id, SessionState expected, SessionState next)
    {
        // Only these three forward steps are accepted, and each must match both the current id and
        // the current state.
        bool allowed = expected == SessionState.Recording && next == SessionState.Finalizing
            || expected == SessionState.Finalizing && next == SessionState.Inserting
            || expected == SessionState.Inserting && next == SessionState.Idle;
        if (!allowed || id != Id || State != expected) return false;
        State = next;
        return true;
    }
    /// <summary>
    /// Raising Id makes every id handed out earlier stale.
    /// </summary>
    public void Cancel() { Id++; State = SessionState.Cancelled; }
    public void Fail() { Id++; State = SessionState.Error; }
    public bool Current(long id)
    {
        return id == Id && State != SessionState.Cancelled && State != SessionState.Error;
    }
}
}
