/*
 * Log manager service, disposable via IDisposable or DisposeService.
 */
using System;

namespace BelsaVik.LogManager.Service
{
    public interface ILogManagerService : IDisposable
    {
        void DisposeService();
    }
}
