using System;

namespace BpfStudio.Plugins.Compiler
{
    /// <summary>
    /// Thrown when compiling fails.
    /// </summary>
    public sealed class BpfCompileException : Exception
    {
        /// <summary>
        /// Only a message is kept; no inner exception can be attached.
        /// </summary>
        public BpfCompileException(string message) : base(message) { }
    }
}
