namespace TalleZa
{
    /// <summary>
    /// Collects every failed check instead of stopping at the first, so a caller can report all
    /// problems at once; an empty list means the checks passed.
    /// </summary>
    public class ValidationResult
    {
        public List<API_Error> Errors { get; } = new();
        // Method to add an error
        public void AddError(API_Error error) => Errors.Add(error);

        // Useful for quick verification of overall outcome
        public bool IsValid => Errors.Count == 0;
    }
}
