/*
 * Holds the immutable result of showing a custom form. Each outcome has its own static factory,
 * and the factories keep the outcome, payload, format and error consistent with each other.
 */
namespace LannoDor.Core.Models
{
    /// <summary>
    /// What came back from showing a custom form: the outcome, and the form's payload or the error.
    /// </summary>
    public class CustomFormShowResult
    {
        /// <summary>
        /// The constructor is private, so a result can only be built through the factories below.
        /// </summary>
        private CustomFormShowResult(CustomFormShowOutcome outcome, string payload, CustomFormPayloadFormat payloadFormat, string errorMessage)
        {
            Outcome = outcome;
            Payload = payload;
            PayloadFormat = payloadFormat;
            ErrorMessage = errorMessage;
        }

        public CustomFormShowOutcome Outcome { get; }

        public string Payload { get; }

        public CustomFormPayloadFormat PayloadFormat { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// Only a submitted result takes a caller-chosen payload format; the other factories always
        /// use SdkResponse.
        /// </summary>
        public static CustomFormShowResult Submitted(string payload, CustomFormPayloadFormat payloadFormat) =>
            new CustomFormShowResult(CustomFormShowOutcome.Submitted, payload, payloadFormat, null);

        /// <summary>
        /// A saved form: the payload is the draft.
        /// </summary>
        public static CustomFormShowResult Saved(string payload) =>
            new CustomFormShowResult(CustomFormShowOutcome.Saved, payload, CustomFormPayloadFormat.SdkResponse, null);

        /// <summary>
        /// A cancelled result carries neither a payload nor an error message.
        /// </summary>
        public static CustomFormShowResult Cancelled() =>
            new CustomFormShowResult(CustomFormShowOutcome.Cancelled, null, CustomFormPayloadFormat.SdkResponse, null);

        /// <summary>
        /// Only a failed result sets ErrorMessage; every other outcome leaves it null.
        /// </summary>
        public static CustomFormShowResult Failed(string errorMessage) =>
            new CustomFormShowResult(CustomFormShowOutcome.Failed, null, CustomFormPayloadFormat.SdkResponse, errorMessage);
    }
}
