using System;
using System.Collections.Generic;
using System.Windows.Markup;

namespace Common.Interfaces
{
    public interface IErrorHandlerService
    {
        /// <summary>
        /// Publish a session request fail event
        /// </summary>
        void NoDataError();

        /// <summary>
        /// Determine the type of fail event to publish based on the error reason
        /// </summary>
        /// <param name="reason">the reason the session start fail event occurred</param>
        void HandleStartStreamError(FailReason reason);

        /// <summary>
        /// Handle a fail response from the UDP responder
        /// </summary>
        /// <param name="reason">the reason provided for the fail event</param>
        void HandleError(string reason);

        /// <summary>
        /// Tells whether an error has been recorded for the service of this type.
        /// </summary>
        bool HasServiceError(Type t);

        /// <summary>
        /// Records an error against a service type so it can be checked later with HasServiceError.
        /// </summary>
        void AddServiceError(Type t);

        /// <summary>
        /// Returns the service types with recorded errors.
        /// </summary>
        List<Type> GetErrors();
        /// <summary>
        /// The tuple holds three strings for one message.
        /// </summary>
        void DisplayMessage((string, string, string) message);
    }
}
