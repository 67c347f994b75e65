namespace FennoLin.Infrastructure
{
    #region Using Directives

    using Prism.Events;

    #endregion

    /// <summary>
    ///   Represents a pub/sub event that the <see cref="T:System.Boolean"/> tells if the
    ///   backup sets have been updated or not.
    /// </summary>
    public class BackupSetsUpdatedEvent : PubSubEvent<bool>
    {
    }
}
