namespace SylaNex.E4D.Model.Mappings
{
    /// <summary>
    /// Определяет, что с размещённой моделью снятия далее можно делать.
    /// </summary>
    public enum ReconstructionType
    {
        /// <summary>
        /// Unknown is the zero value, so unset fields default to it.
        /// </summary>
        Unknown,
        Healthy,
        BiteSplint,
    }
}
