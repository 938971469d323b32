/*
 * Base for the input validators. Each Validate returns whether the input passes and sets message
 * to one of the shared constants here, or to a subclass's own, describing the first failure found.
 */
namespace DrameRex.Business.Validation
{
    public abstract class BaseValidator : IValidator
    {
        #region Messages

        public const string NotValidEmpty = "Empty is not valid";
        public const string NotValidMask = "Mask is invalid";
        public const string NotValidMissingDelimiter = "Missing delimiter";
        public const string Valid = "Valid";

        // CIDR Messages
        public const string NotValidMissingPiece = "Missing either the routing prefix or network mask";
        public const string NotValidIPAddress = "Routing prefix is not a valid IP Address";

        #endregion

        public abstract bool Validate(string input, out string message);
    }
}
