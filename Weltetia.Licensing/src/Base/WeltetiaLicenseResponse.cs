/*
 * Holds an immutable success flag and a message from one licensing operation.
 */
namespace Weltetia.Licensing.Base
{
    public class WeltetiaLicenseResponse
    {
        public bool IsSuccess { get; private set; }
        public string Message { get; private set; }

        /// <summary>
        /// The message is stored as given, whether the operation succeeded or not.
        /// </summary>
        public WeltetiaLicenseResponse(bool IsSuccess, string ErrorMessage)
        {
            this.IsSuccess = IsSuccess;
            this.Message = ErrorMessage;
        }
    }
}
