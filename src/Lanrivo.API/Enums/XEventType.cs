namespace Lanrivo
{
    /// <summary>
    /// Interop event type
    /// </summary>
    public enum XEventType
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// New row event
        /// </summary>
        NewRow,

        /// <summary>
        /// Before row delete event
        /// </summary>
        BeforeRowDelete,

        /// <summary>
        /// After row delete event
        /// </summary>
        AfterRowDelete,

        /// <summary>
        /// Before row post event
        /// </summary>
        BeforeRowPost,

        /// <summary>
        /// After row post event
        /// </summary>
        AfterRowPost,

        /// <summary>
        /// Field change event
        /// </summary>
        FieldChange,

        /// <summary>
        /// Field changing event
        /// </summary>
        FieldChanging
    }
}
