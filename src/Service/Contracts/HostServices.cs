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
        ILogger GetLogger();
    }

    /// <summary>
    /// Receives the acquisition events of the running experiments. The program that loads the module hands it in.
    /// </summary>
    public interface IExperimentRunMonitor
    {
        void RaiseEvent(ExperimentEventArgsBase experimentEvent);
    }

    /// <summary>
    /// The detector data service, which carries the instrument extension's requests and responses. The program that
    /// loads the module hands it in.
    /// </summary>
    public interface IDetectorDataInfo
    {
        void SubscribeGhCardLocationForMethodValidationRequest(Action<object, DateTime> handler);

        void SubscribeGhCurrentCardRequest(Action<object, DateTime> handler);

        void RaiseGhCardLocationForMethodValidationResponse(GHCardLocationForMethodValidationResponse response, List<RecipientType> recipients);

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
