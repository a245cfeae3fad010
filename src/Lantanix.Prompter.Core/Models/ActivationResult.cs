namespace Lantanix.Prompter.Core.Models
{
    /// <summary>
    /// Result of license activation attempt.
    /// </summary>
    public class ActivationResult
    {
        /// <summary>
        /// Gets or sets whether activation was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the result message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets an error code if activation failed.
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// Creates a successful result.
        /// </summary>
        public static ActivationResult Successful(string message = null)
        {
            return new ActivationResult
            {
                Success = true,
                Message = message ?? "Activation successful"
            };
        }

        /// <summary>
        /// Creates a failed result.
        /// </summary>
        public static ActivationResult Failed(string message, string errorCode = null)
        {
            return new ActivationResult
            {
                Success = false,
                Message = message,
                ErrorCode = errorCode
            };
        }
    }
}
