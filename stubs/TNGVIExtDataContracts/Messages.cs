// Stand-in for the instrument extension's data contracts (TNGVIExtDataContracts): the nanoCart card location requests
// and responses exchanged with AcquireX.
namespace TNGVIExtDataContracts
{
    /// <summary>
    /// The cassette a nanoCart card is in.
    /// </summary>
    public enum GHCardLocation
    {
        nanoCartCassette_Left,
        nanoCartCassette_Right,
    }

    /// <summary>
    /// Asks the card location of a sequence row for method validation.
    /// </summary>
    public class GHCardLocationForMethodValidationRequest
    {
        public string RequestID { get; set; }

        public string MethFilename { get; set; }

        public string SequenceFilename { get; set; }

        public int SequenceRowID { get; set; }
    }

    /// <summary>
    /// Answers a card location request.
    /// </summary>
    public class GHCardLocationForMethodValidationResponse
    {
        public string DeviceID { get; set; }

        public string RequestID { get; set; }

        public string ErrorID { get; set; }

        public string Error { get; set; }

        public bool IsTandem { get; set; }

        public bool IsFailOverModeEnabled { get; set; }

        public GHCardLocation Location { get; set; }
    }

    /// <summary>
    /// Asks the card of the running sample.
    /// </summary>
    public class GHCurrentCardRequest
    {
        public string RequestID { get; set; }
    }

    /// <summary>
    /// Answers a current card request, with the next sample's card.
    /// </summary>
    public class GHCurrentCardResponse : GHCardLocationForMethodValidationResponse
    {
        public GHCardLocation? NextSampleCardLocation { get; set; }
    }
}
