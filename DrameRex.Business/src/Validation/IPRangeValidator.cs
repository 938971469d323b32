using System.Net;

namespace DrameRex.Business.Validation
{
    public class IPRangeValidator : BaseValidator
    {
        #region Messages

        /// <summary>
        /// Range-specific messages, used in addition to those inherited from BaseValidator.
        /// </summary>
        public const string NotValidTooManyPieces = "Must contain only upper and lower bounds";
        public const string NotValidLowerBound = "Lower bound is not a valid IP Address";
        public const string NotValidUpperBound = "Upper bound is not a valie IP Address";

        #endregion
        public override bool Validate(string input, out string message)
        {
            // Unlike the CIDR and mask validators, whitespace-only input is also rejected here as
            // empty.
            if (string.IsNullOrWhiteSpace(input))
            {
                message = NotValidEmpty;
                return false;
            }

            if (!input.Contains("-"))
            {
                message = NotValidMissingDelimiter;
                return false;
            }

            var pieces = input.Split(new[] { '-' },System.StringSplitOptions.RemoveEmptyEntries);

            if (pieces.Length < 2)
            {
                message = NotValidMissingPiece;
                return false;
            }

            if (pieces.Length > 2)
            {
                message = NotValidTooManyPieces;
                return false;
            }

            IPAddress lowerBound = null;
            IPAddress upperBound = null;

            if (!IPAddress.TryParse(pieces[0], out lowerBound))
            {
                message = NotValidLowerBound;
                return false;
            }

            if (!IPAddress.TryParse(pieces[1], out upperBound))
            {
                message = NotValidUpperBound;
                return false;
            }
            
            message = Valid;
            return true;
        }
    }
}
