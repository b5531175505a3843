/*
 * Formats exception text for logs. Entity Framework validation failures are expanded into one line
 * per entity and one per failing property.
 */
using System;
using System.Data.Entity.Validation;
using System.Linq;
using System.Text;

namespace DbEntities
{
    public static class ExceptionUtils
    {
        public static string GetExceptionMessage(this Exception exception)
        {
            if (exception is DbEntityValidationException validationException)
            {
                var exceptionBuilder = new StringBuilder();
                exceptionBuilder.AppendLine("EntityValidationErrors:");
                foreach (var validationResult in validationException.EntityValidationErrors) {
                    // For one invalid new DbFile with no Name, this yields "\tDbFile (Added)"
                    // followed by a line starting "\t-'Name': " and then the validation message.
                    exceptionBuilder.Append($"\t{validationResult.Entry.Entity.GetType().Name} ({validationResult.Entry.State}){Environment.NewLine}");
                    foreach (var error in validationResult.ValidationErrors) {
                        exceptionBuilder.Append("\t-'" + error.PropertyName + "': " + error.ErrorMessage + Environment.NewLine);
                    }                                        
                }
                return exceptionBuilder.ToString();
            }

            // Any other exception gives just its own Message, without inner exceptions.
            return exception.Message;
        }


    }
}
