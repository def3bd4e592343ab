namespace BELTATECBaseDefinition
{
    /// <summary>
    /// Translation direction of the table being built (-tasktype): it selects the language-specific filtering.
    /// </summary>
    public enum TaskID
    {
        /// <summary>
        /// -tasktype casts its integer to this enum by position: 0 is C2E, 1 is E2C and 2 is J2E.
        /// </summary>
        C2E,
        E2C,
        J2E
    }
}
