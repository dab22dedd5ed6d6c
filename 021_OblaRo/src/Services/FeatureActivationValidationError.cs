namespace OblaRo.Services
{
    /// <summary>
    /// Describes the validation errors of a feature activation token.
    /// </summary>
    public enum FeatureActivationValidationError
    {
        /// <summary>
        /// No error occurred.
        /// </summary>
        None,

        /// <summary>
        /// The token file was not found in relative location to the database file.
        /// </summary>
        TokenNotFound,

        /// <summary>
        /// The token file was found but was not valid.
        /// </summary>
        TokenInvalid,

        /// <summary>
        /// The token file subject does not conform to the machine or volume serial of the volume that the
        /// case database resides on.
        /// </summary>
        SubjectMismatch,

        /// <summary>
        /// The token file claim does not conform to the features of the product.
        /// </summary>
        ClaimMismatch,
    }
}
