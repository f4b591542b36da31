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
        Downloaded = Done
    }
}
