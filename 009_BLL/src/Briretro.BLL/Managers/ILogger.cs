/*
 * Contract for writing info, warning and error messages; the overloads differ in which of the
 * following they take: an exception, a source, a correlation id or extra data.
 */
using System;

namespace Briretro.BLL.Managers
{
    public interface ILogger
    {
        void Info(string message, string correlationId = null, string source = null);
        void Warn(string message, Exception exception = null, string source = null);
        void Error(string message, Exception exception = null, string correlationId = null, string source = null);
        void Error(string message, string source);
        void Warn(string message, Exception exception, string data, string source);
        void Error(string message, object data, string source);
    }
}
