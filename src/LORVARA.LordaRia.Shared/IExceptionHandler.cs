using System;

namespace LORVARA.LordaRia.Shared
{
    /// <summary>
    /// Takes the exceptions that a driver catches; the library's caller hands it in.
    /// </summary>
    public interface IExceptionHandler
    {
        void Handle(Exception ex);
    }
}
