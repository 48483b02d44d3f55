/*
 * Argument checks written as extension methods. Each one throws InvalidInputException with the
 * caller's message when a value is null, a string is null or empty, or an object fails its
 * data-annotation rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.XPath;
using System.Xml.Serialization;

namespace TALVARIO.Util
{
    public static class CheckExtension
    {
        public static void NotNull<T>(this T val, String errorMsg = null)
        {
            if (val == null) throw new InvalidInputException(errorMsg);
        }

        /// <summary>
        /// This dispatches on the runtime type. A string passed as object still gets the
        /// empty-string check; anything else gets only the null check.
        /// </summary>
        public static void NotNullOrEmpty(this object val, String errorMsg = null)
        {
            if (val is string)
            {
                NotNullOrEmpty((string)val, errorMsg);
            }
            else
            {
                NotNull(val, errorMsg);
            }
        }

        public static void NotNullOrEmpty(this string val, String errorMsg = null)
        {
            if (string.IsNullOrEmpty(val)) throw new InvalidInputException(errorMsg);
        }

        public static void EnsureValid(this object obj)
        {
            var results = new List<ValidationResult>();
            ValidationContext context = new ValidationContext(obj, serviceProvider: null, items: null);
            // Passing true evaluates every attribute on every property, not only Required. Only
            // the first failure's message is thrown.
            bool valid = Validator.TryValidateObject(obj, context, results, true);
            if (!valid)
            {
                throw new InvalidInputException(results[0].ErrorMessage);
            }
        }
    }
}
