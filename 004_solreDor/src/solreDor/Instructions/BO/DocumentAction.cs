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
        Skip
    }
}
