namespace DrameRex.Business.Validation
{
    /// <summary>
    /// Defines an object that validates an input
    /// </summary>
    public interface IValidator
    {
        /// <summary>
        /// Validate an input e.g. a machine name, directory name etc. 
        /// </summary>
        /// <param name="input">Input to be validated e.g. an endpoint name</param>
        /// <param name="message">Possible message regarding validity</param>
        /// <returns>True if valid, false if not</returns>
        bool Validate(string input, out string message);
    }
}
