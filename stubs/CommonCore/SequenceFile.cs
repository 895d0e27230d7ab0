// Stand-in for the maker's raw and sequence file library (ThermoFisher.CommonCore.Data): the sequence file reader,
// reading a plain JSON form of a sequence:
// { "UserLabel": [20 strings], "Samples": [ { "UserText": [20 strings] }, ... ] }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace ThermoFisher.CommonCore.Data
{
    /// <summary>
    /// An object that makes a deep copy of itself.
    /// </summary>
    public interface IDeepCloneable<T>
    {
        T DeepClone();
    }
}

namespace ThermoFisher.CommonCore.Data.Interfaces
{
    /// <summary>
    /// The information of a sample of a sequence.
    /// </summary>
    public interface ISampleInformation
    {
        string[] UserText { get; }
    }

    /// <summary>
    /// The information of a sequence.
    /// </summary>
    public interface ISequenceInfo
    {
        string[] UserLabel { get; }
    }

    /// <summary>
    /// The error of a file access.
    /// </summary>
    public interface IFileError
    {
        string ErrorMessage { get; }
    }

    /// <summary>
    /// A sequence file opened for reading.
    /// </summary>
    public interface ISequenceFileAccess
    {
        bool IsOpen { get; }

        bool IsError { get; }

        IFileError FileError { get; }

        ISequenceInfo Info { get; }

        List<Business.SampleInformation> Samples { get; }
    }
}

namespace ThermoFisher.CommonCore.Data.Business
{
    /// <summary>
    /// The type of a sample of a sequence file.
    /// </summary>
    public enum SampleType
    {
        Unknown,
        User,
        Blank,
        QuantitationControl,
        CalibrationClear,
        CalibrationUpdate,
        CalibrationBracket,
        CalibrationBracketStart,
        CalibrationBracketEnd,
        MethodInjection,
    }

    /// <summary>
    /// A sample of a sequence file.
    /// </summary>
    public class SampleInformation : ISampleInformation
    {
        public string[] UserText { get; set; } = Enumerable.Repeat(string.Empty, 20).ToArray();
    }

    /// <summary>
    /// Opens sequence files.
    /// </summary>
    public static class SequenceFileReaderFactory
    {
        /// <summary>
        /// Reads a sequence file; the result tells the error when the file can't be read.
        /// </summary>
        public static ISequenceFileAccess ReadFile(string path)
        {
            var file = new SequenceFile();
            try
            {
                JsonConvert.PopulateObject(File.ReadAllText(path), file);
                file.IsOpen = true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is ArgumentException)
            {
                file.IsError = true;
                file.ErrorMessage = ex.Message;
            }

            return file;
        }

        /// <summary>
        /// The content of a sequence file.
        /// </summary>
        private class SequenceFile : ISequenceFileAccess, ISequenceInfo, IFileError
        {
            [JsonIgnore]
            public bool IsOpen { get; set; }

            [JsonIgnore]
            public bool IsError { get; set; }

            [JsonIgnore]
            public string ErrorMessage { get; set; } = string.Empty;

            [JsonIgnore]
            public IFileError FileError => this;

            [JsonIgnore]
            public ISequenceInfo Info => this;

            public string[] UserLabel { get; set; } = Enumerable.Repeat(string.Empty, 20).ToArray();

            public List<SampleInformation> Samples { get; set; } = new List<SampleInformation>();
        }
    }
}
