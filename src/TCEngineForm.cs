namespace DalvoDex.overlay
{
    public enum TransFormMode
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no named mode.
        /// </summary>
        RealiveMode = 1 ,
        PositionMode = 2
    }

    public enum ThreadSelectMode {
        /// <summary>
        /// Values are explicit, so reordering the members does not change them.
        /// </summary>
        first = 0 , current = 1 , next = 2
    }
}
