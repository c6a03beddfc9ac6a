/*
 * Wraps another exception inside an exception whose message is empty.
 */
using System;

namespace UpdateKernel
{
    public class ESilentException : Exception
    {
        public ESilentException(Exception innerException) : base("", innerException)
        {
        }
    }
}
