/*
 * Brackets a scope with trace entries: the constructor logs "Entering" with the context name and
 * Dispose logs "Leaving", so wrapping code in a using block traces both ends, and a null logger
 * makes both calls silent.
 */
using System;

namespace Core
{
    public class ContextLog : IDisposable
    {
        private readonly string _context;
        private readonly ILogging _logger;

        public ContextLog(ILogging logger, string context)
        {
            this._logger = logger;
            this._context = context;
            if (this._logger != null)
            {
                this._logger.LogTrace("Entering {0}", this._context);
            }
        }

        public void Dispose()
        {
            if (this._logger != null)
            {
                this._logger.LogTrace("Leaving {0}", this._context);
            }
        }
    }
}
