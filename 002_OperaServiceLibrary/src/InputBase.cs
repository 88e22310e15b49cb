/*
 * Base for request input handlers. It keeps the HTTP request context and a RequestProcessor built
 * from it, and its RunRequest overloads pass both to the processor.
 */
using System;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    using WelsaLor;
    using SCError = OperaServiceLibrary.Error;
    using PerformanceCounterTools;

    public class InputBase
    {
        public HttpRequestContext context;
        public RequestProcessor requestProcessor;

        internal InputBase(HttpRequestContext context)
        {
            this.context = context;
            // Each input object gets its own processor, tied to the same context.
            this.requestProcessor = new RequestProcessor(this.context);

        }

        internal object RunRequest(object preq)
        {
            return requestProcessor.RunRequest(preq, this.context);
        }

        internal POSResponse RunRequest(POSRequest preq)
        {
            return requestProcessor.RunRequest(preq, this.context);
        }

        /// <summary>
        /// Exposes the processor's static Version.
        /// </summary>
        protected Version Version { get { return RequestProcessor.Version; } }
    }
}
