namespace solreDor.Instructions.BO
{
    using System;

    [Serializable]
    public enum DocumentAction {
        /// <summary>
        /// Pending is the zero value, so a new, unset document action is Pending.
        /// </summary>
        Pending,
        Done,
        Error,
        Skip,
        /// <summary>
        /// The download spider's names: a document waits in its queue (Pending), then is fetched (Done).
        /// </summary>
        Queued = Pending,
        Downloaded = Done,
        /// <summary>
        /// The migration's names: a document uploaded (Done), one that could not be read (Error), and
        /// one left as it was (Skip).
        /// </summary>
        Updated = Done,
        Unreadable = Error,
        NotModified = Skip
    }
}
