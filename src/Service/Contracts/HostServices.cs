using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Thermo.Xcalibur.Common.Models.Experiment.Events;
using Thermo.Xcalibur.Service.Contracts.Constants;
using TNGVIExtDataContracts;

namespace Thermo.Xcalibur.Service.Contracts
{
    /// <summary>
    /// The service's logger. The program that loads the module hands it in.
    /// </summary>
    public interface IGlobalLogger
    {
        /// <summary>
        /// Gets the service's logger.
        /// </summary>
        /// <returns>The logger.</returns>
        ILogger GetLogger();
    }

    /// <summary>
    /// Receives the acquisition events of the running experiments. The program that loads the module hands it in.
    /// </summary>
    public interface IExperimentRunMonitor
    {
        /// <summary>
        /// Raises an acquisition event of an experiment.
        /// </summary>
        /// <param name="experimentEvent">The event.</param>
        void RaiseEvent(ExperimentEventArgsBase experimentEvent);
    }

    /// <summary>
    /// The detector data service, which carries the instrument extension's requests and responses. The program that
    /// loads the module hands it in.
    /// </summary>
    public interface IDetectorDataInfo
    {
        /// <summary>
        /// Subscribes to AcquireX's card location requests for method validation.
        /// </summary>
        /// <param name="handler">Receives the request and the time it was sent.</param>
        void SubscribeGhCardLocationForMethodValidationRequest(Action<object, DateTime> handler);

        /// <summary>
        /// Subscribes to AcquireX's current card requests.
        /// </summary>
        /// <param name="handler">Receives the request and the time it was sent.</param>
        void SubscribeGhCurrentCardRequest(Action<object, DateTime> handler);

        /// <summary>
        /// Answers a card location request for method validation.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="recipients">The recipients.</param>
        void RaiseGhCardLocationForMethodValidationResponse(GHCardLocationForMethodValidationResponse response, List<RecipientType> recipients);

        /// <summary>
        /// Answers a current card request.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="recipients">The recipients.</param>
        void RaiseGhCurrentCardResponse(GHCurrentCardResponse response, List<RecipientType> recipients);

        /// <summary>
        /// Asks the nominal flow gradient of the detectors.
        /// </summary>
        /// <param name="timeoutSeconds">The timeout of the request, in seconds.</param>
        void RaiseNominalFlowGradientRequest(int timeoutSeconds);
    }
}

namespace Thermo.Xcalibur.Service.Contracts.Constants
{
    /// <summary>
    /// The recipients of the detector data service's messages.
    /// </summary>
    public enum RecipientType
    {
        AcquireX,
    }
}

namespace Thermo.Xcalibur.Service.Contracts.Auditing
{
    /// <summary>
    /// Writes the audit trail. The program that loads the module hands it in.
    /// </summary>
    public interface IAuditTrailManager
    {
        /// <summary>
        /// Logs event records and commits them.
        /// </summary>
        /// <param name="records">The records: description, old value, new value.</param>
        void LogEventRecordsAndCommit(List<Tuple<string, string, string>> records);
    }
}
