using System;

namespace LordaRio.Protection
{
    /// <summary>
    /// Thrown when the product's code cannot be read from the resources.
    /// </summary>
    public class InvalidSignException : Exception
    {
        public InvalidSignException(string message)
            : base(message)
        {
        }
    }
}
