/*
 * Keeps the latest hunt snapshot sent by the current master actor. It rejects other senders and
 * any snapshot older than the stored one, and Current returns a clone.
 */
namespace HuntMod.Core;
public sealed class AuthorityInbox {
    int master; bool allowNewSession = true; HuntSnapshot current;
    public HuntSnapshot Current { get { return current == null ? null : current.Clone(); } }
    public void SetMaster(int actor) { if (master == actor) return; master = actor; allowNewSession = true; }
    public void Reset() { master = 0; allowNewSession = true; current = null; }
    public bool Accept(int actualSender, HuntSnapshot next) {
        if (next == null || actualSender <= 0 || actualSender != master || next.HostActor != actualSender) return false;
        if (current != null) {
            if (next.Session == current.Session) {
                // In the same session, a lower term, or the same term with a lower revision, is
                // stale.
                if (next.AuthorityTerm < current.AuthorityTerm || next.AuthorityTerm == current.AuthorityTerm && next.Revision < current.Revision) return false;
                if (next.HostActor != current.HostActor && next.AuthorityTerm <= current.AuthorityTerm) return false;
            } else if (!allowNewSession) return false;
        }
        // After any accept, another session is refused until SetMaster changes actor or Reset
        // runs.
        current = next.Clone(); allowNewSession = false; return true;
    }
}
