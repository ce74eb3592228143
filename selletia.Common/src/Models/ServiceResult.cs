/*
 * Wraps a success flag, a payload of type T and an exception, and nothing here keeps the three
 * consistent.
 */
using System;

namespace selletia.Common.Models
{
    public class ServiceResult<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }
        public Exception Exception { get; set; }
    }
}
