using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace UpdateKernel
{
    /// <summary>
    /// Error answer
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ErrorAnswer
    {
        /// <summary>
        /// List of errors
        /// </summary>
        public List<string> Errors { get; set; }
    }
}
