/*
 * Raised for a rejected date argument; it is reported as HTTP 400 with the caller's message.
 */
using System;
using System.Net;

namespace FileHoster.Services.Exceptions
{
    public class InvalidDateValueException : SupportIdException
    {
        public InvalidDateValueException(string parameterName, string propertyName, DateTime value, string message)
            : base(message, ErrorIds.InvalidDateValue)
        {
            SuggestedStatusCode = HttpStatusCode.BadRequest;
            // The value is stored as a culture-formatted date only, next to the names of the
            // parameter and property that carried it.
            MetaInformation.Add("value", value.ToLongDateString());
            MetaInformation.Add("parameter", parameterName);
            MetaInformation.Add("property", propertyName);
        }
    }
}
