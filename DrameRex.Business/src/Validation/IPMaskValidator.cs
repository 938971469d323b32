using System;
using System.Net;

namespace DrameRex.Business.Validation
{
    public class IPMaskValidator : BaseValidator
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

            // Empty entries are dropped here too, so a trailing or leading slash leaves a single
            // piece.
            var pieces = input.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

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

            IPAddress mask = null;
            if (!IPAddress.TryParse(pieces[1],out mask) || !IPNetwork.ValidNetmask(mask))
            {
                message = NotValidMask;
                return false;
            }

            message = Valid;
            return true;
        }
    }
}
