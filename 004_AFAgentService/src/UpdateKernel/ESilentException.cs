/*
 * Wraps another exception with an empty message and keeps it as InnerException.
 */
using System;

namespace UpdateKernel
{
    public class ESilentException : Exception
    {
        public ESilentException(Exception innerException)
            : base("", innerException)
        {
        }
    }
}
