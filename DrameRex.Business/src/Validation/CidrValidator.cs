using System;
using System.Net;

namespace DrameRex.Business.Validation
{
    public class CidrValidator : BaseValidator
    {
        public override bool Validate(string input, out string message)
        {
            if (String.IsNullOrEmpty(input))
            {
                message = NotValidEmpty;
                return false;
            }

            if (!input.Contains("/"))
            {
                message = NotValidMissingDelimiter;
                return false;
            }

            var pieces = input.Split(new[] { '/' },StringSplitOptions.RemoveEmptyEntries);

            if (pieces.Length < 2)
            {
                message = NotValidMissingPiece;
                return false;
            }

            IPAddress prefix = null;
            if (!IPAddress.TryParse(pieces[0], out prefix))
            {
                message = NotValidIPAddress;
                return false;
            }

            // Check that the mask is a valid number and that it's between 0 and 32
            int maskInt = default(int);
            // A non-numeric length such as "24a", or one outside 0 to 32 such as 33, fails with
            // NotValidMask.
            if (!Int32.TryParse(pieces[1],out maskInt) || maskInt < 0 || maskInt > 32)
            {
                message = NotValidMask;
                return false;
            }
            
            message = Valid;
            return true;
        }
    }
}
