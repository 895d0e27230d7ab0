/*
 * Formats exceptions as text for logging. One method dumps a whole inner-exception chain with
 * types and stack traces; the other lists only the messages found under an AggregateException.
 */
namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    using System;
    using System.Text;

    public static class ExceptionExtensions
    {
        public static string ToMessageAndCompleteStacktrace(this Exception exception)
        {
            Exception recursiveException = exception;
            StringBuilder messages = new StringBuilder();

            // Walks from the outermost exception inward, and each level adds a blank line, its
            // type, its message and its stack trace. A null input yields an empty string.
            while (recursiveException != null)
            {
                messages.AppendLine();
                messages.AppendLine("Exception type: " + recursiveException.GetType().FullName);
                messages.AppendLine("Message       : " + recursiveException.Message);
                messages.AppendLine("Stacktrace:");
                messages.AppendLine(recursiveException.StackTrace);

                recursiveException = recursiveException.InnerException;
            }

            return messages.ToString();
        }

        public static string ToFlatten(this AggregateException exception)
        {
            StringBuilder result = new StringBuilder();
            // Flatten merges nested AggregateExceptions into one list. Each resulting exception's
            // own inner chain is then walked, and empty messages are skipped.
            foreach (Exception ex in exception.Flatten().InnerExceptions)
            {
                var e = ex; 
                do
                {
                    if (!string.IsNullOrEmpty(e.Message))
                    {
                        result.AppendLine(e.Message);
                    }

                    e = e.InnerException;
                }
                while (e != null);
            }

            return result.ToString();
        }
    }
}
