#region

using System;
using System.IO;
using System.Linq.Expressions;

#endregion

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl
{
    /// <summary>
    /// Argument checks that throw ArgumentException and its subclasses; DebuggerStepThrough makes
    /// the debugger step over them.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    public static class Guard
    {
        /// <summary>
        /// Raises an System.ArgumentNullException if the specified value is null.
        /// </summary>
        /// <typeparam name="T">The type of the argument.</typeparam>
        /// <param name="reference">An expression identifying the reference type parameter. Do not provide a value for this instance as it will be inferred via a null instance of the type and then the parameter name extracted from the expression.</param>
        /// <param name="value">The value to be tested.</param>
        public static void NotNull<T>(System.Linq.Expressions.Expression<Func<T>> reference, T value) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(GetParameterName(reference), "Parameter cannot be null.");
            }
        }

        /// <summary>
        /// Raises an System.ArgumentNullException or System.ArgumentException if the specified value is null or empty.
        /// </summary>
        /// <param name="reference">An expression identifying the reference type parameter. Do not provide a value for this instance as it will be inferred via a null instance of the type and then the parameter name extracted from the expression.</param>
        /// <param name="value">The value to be tested.</param>
        public static void NotNullOrEmpty(System.Linq.Expressions.Expression<Func<string>> reference, string value)
        {
            // A null string throws ArgumentNullException here, so only a non-null value reaches
            // the length check.
            NotNull(reference, value);

            if (value.Length == 0)
            {
                throw new ArgumentException("Parameter cannot be empty.", GetParameterName(reference));
            }
        }

        /// <summary>
        /// Raises an System.ArgumentException if the value fails the specified validation routine.
        /// </summary>
        /// <typeparam name="T">The type of the argument.</typeparam>
        /// <param name="reference">An expression identifying the reference type parameter. Do not provide a value for this instance as it will be inferred via a null instance of the type and then the parameter name extracted from the expression.</param>
        /// <param name="value">The value to be tested.</param>
        /// <param name="validate">A predicate that tests the value parameter and returns a boolean value where true indicates success and false indicates failure.</param>
        /// <param name="message">Sthe message for the exception.</param>
        public static void IsValid<T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string message)
        {
            // The predicate gets the value as is, including null, so it must handle null itself.
            if (!validate(value))
            {
                throw new ArgumentException(message, GetParameterName(reference));
            }
        }

        /// <summary>
        /// Raises an System.ArgumentException if the value fails the specified validation routine.
        /// </summary>
        /// <typeparam name="T">The type of the argument.</typeparam>
        /// <param name="reference">An expression identifying the reference type parameter. Do not provide a value for this instance as it will be inferred via a null instance of the type and then the parameter name extracted from the expression.</param>
        /// <param name="value">The value to be tested.</param>
        /// <param name="validate">A predicate that tests the value parameter and returns a boolean value where true indicates success and false indicates failure.</param>
        /// <param name="format">The message format for the exception.</param>
        /// <param name="args">The args for formatting the message.</param>
        public static void IsValid<T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string format,
                                      params object[] args)
        {
            if (!validate(value))
            {
                // The message is formatted only when validation fails, so a faulty format string
                // surfaces only on the failure path.
                throw new ArgumentException(string.Format(format, args), GetParameterName(reference));
            }
        }

        /// <summary>
        /// Uses the member name from a lambda such as () =&gt; name and falls back to "expression"
        /// for any other body shape.
        /// </summary>
        private static string GetParameterName(Expression reference)
        {
            // Default used when the body is not a member access, for example a constant or a
            // method call.
            var parameterName = "expression";

            var lambda = reference as LambdaExpression;
            if (lambda != null)
            {
                // A captured local or parameter shows up as a field access on the closure, so its
                // member name is the variable's name.
                var memberSelector = lambda.Body as MemberExpression;
                if (memberSelector != null)
                {
                    parameterName = memberSelector.Member.Name;
                }
            }

            return parameterName;
        }

        #region Checks for Null

        /// <summary>
        /// Check to avoid null refrences(reference types)
        /// </summary>
        /// <typeparam name="T">reference type</typeparam>
        /// <param name="value">reference type being checked</param>
        public static void AgainstNull<T>(T value) where T : class
        {
            // Throws with no parameter name; prefer the overloads that take paramName so the
            // exception points at the argument.
            if (value == null)
                throw new ArgumentNullException();
        }

        /// <summary>
        /// Check to avoid null refrences(reference types)
        /// </summary>
        /// <typeparam name="T">reference type</typeparam>
        /// <param name="value">reference type being checked</param>
        /// <param name="paramName">Parameter name throwing this exception</param>
        public static void AgainstNull<T>(T value, string paramName) where T : class
        {
            if (value == null)
                throw new ArgumentNullException(paramName);
        }

        /// <summary>
        /// Check to avoid null refrences(reference types)
        /// </summary>
        /// <typeparam name="T">reference type</typeparam>
        /// <param name="value">reference type being checked</param>
        /// <param name="paramName">Parameter name throwing this exception</param>
        /// <param name="message">attach this message to the exception</param>
        public static void AgainstNull<T>(T value, string paramName, string message) where T : class
        {
            if (value == null)
                throw new ArgumentNullException(paramName, message);
        }

        /// <summary>
        /// Check to avoid null refrences(nullasble value types)
        /// </summary>
        /// <typeparam name="T">value type</typeparam>
        /// <param name="value">value type being checked</param>
        public static void AgainstNull<T>(Nullable<T> value)
            where T : struct
        {
            // For Nullable value types a missing value is reported as a null argument, the same as
            // for references.
            if (!value.HasValue)
                throw new ArgumentNullException();
        }

        /// <summary>
        /// Check to avoid null refrences(nullasble Value Types)
        /// </summary>
        /// <typeparam name="T">value type</typeparam>
        /// <param name="value">value type being checked</param>
        /// <param name="paramName">Parameter name throwing this exception</param>
        public static void AgainstNull<T>(Nullable<T> value, string paramName)
            where T : struct
        {
            if (!value.HasValue)
                throw new ArgumentNullException(paramName);
        }

        /// <summary>
        /// Check to avoid null refrences(nullasble Value Types)
        /// </summary>
        /// <typeparam name="T">value type</typeparam>
        /// <param name="value">value type being checked</param>
        /// <param name="paramName">Parameter name throwing this exception</param>
        /// <param name="message">attach this message to the exception</param>
        public static void AgainstNull<T>(Nullable<T> value, string paramName, string message)
            where T : struct
        {
            if (!value.HasValue)
                throw new ArgumentNullException(paramName, message);
        }

        /// <summary>
        /// Check to avoid null string refrences
        /// </summary>
        /// <param name="value">string being checked</param>
        public static void AgainstNull(string value)
        {
            // A non-generic string overload, chosen over the generic version when the argument is
            // typed as string.
            if (value.IsNull())
                throw new ArgumentNullException();
        }

        /// <summary>
        /// Check to avoid null string refrences
        /// </summary>
        /// <param name="value">string being checked</param>
        /// <param name="paramName">Name of the parameter throwing this exception</param>
        public static void AgainstNull(string value, string paramName)
        {
            if (value.IsNull())
                throw new ArgumentNullException(paramName);
        }

        /// <summary>
        /// Check to avoid null string refrences
        /// </summary>
        /// <param name="value">string being checked</param>
        /// <param name="paramName">Name of the parameter throwing the exception</param>
        /// /// <param name="message">attach this message to the exception</param>
        public static void AgainstNull(string value, string paramName, string message)
        {
            if (value.IsNull())
                throw new ArgumentNullException(paramName, message);
        }
        #endregion

        #region Checks for Empty

        /// <summary>
        /// Check to avoid ampty string refrences
        /// </summary>
        /// <param name="value">string being checked</param>
        public static void AgainstEmpty(string value)
        {
            // Null and empty both throw ArgumentException here, not ArgumentNullException, so
            // callers must not rely on the null-specific type.
            if (String.IsNullOrEmpty(value))
                throw new ArgumentException("string value must not be empty");
        }

        /// <summary>
        /// Check to avoid empty refrences
        /// </summary>
        /// <param name="value">string being checked</param>
        /// <param name="paramName">Name of the parameter throwing the exception</param>
        public static void AgainstEmpty(string value, string paramName)
        {
            if (String.IsNullOrEmpty(value))
                throw new ArgumentException("string value must not be empty", paramName);
        }

        /// <summary>
        /// Check to avoid Boolean false refrences
        /// </summary>
        /// <param name="value">Boolean being checked</param>
        /// <param name="message">attach this message to the exception</param>
        public static void AgainstFalse(bool value, string message)
        {
            // Throws when the condition is false; pass the condition that must hold, not its
            // negation.
            if (!value)
                throw new ArgumentException(message);
        }

        /// <summary>
        /// Check to avoid Boolean false refrences
        /// </summary>
        /// <param name="value">Boolean being checked</param>
        /// <param name="paramName">Name of the parameter throwing the exception</param>
        /// /// <param name="message">attach this message to the exception</param>
        public static void AgainstFalse(bool value, string message, string param)
        {
            // The message comes before the parameter name, the reverse of the AgainstNull and
            // AgainstEmpty overloads.
            if (!value)
                throw new ArgumentException(message, param);
        }

        /// <summary>
        /// Check to avoid Boolean true refrences
        /// </summary>
        /// <param name="value">Boolean being checked</param>
        /// <param name="message">attach this message to the exception</param>
        public static void AgainstTrue(bool value, string message)
        {
            // Throws when the condition is true; pass the condition that must not hold.
            if (value)
                throw new ArgumentException(message);
        }

        /// <summary>
        /// Check to avoid Boolean true refrences
        /// </summary>
        /// <param name="value">Boolean being checked</param>
        /// <param name="paramName">Name of the parameter throwing the exception</param>
        /// /// <param name="message">attach this message to the exception</param>
        public static void AgainstTrue(bool value, string message, string param)
        {
            if (value)
                throw new ArgumentException(message, param);
        }

        /// <summary>
        /// Check to avoid empty or white space refrences
        /// </summary>
        /// <param name="value">string being checked</param>
        public static void AgainstEmptyOrWhiteSpace(string value)
        {
            // Null, empty and whitespace-only strings all fail, since the check trims before
            // testing the length.
            if (value.IsNullOrWhiteSpace())
                throw new ArgumentException("string value must not be empty");
        }

        /// <summary>
        /// Check to avoid empty or white space refrences
        /// </summary>
        /// <param name="value">string being checked</param>
        /// <param name="paramName">Name of the parameter throwing the exception</param>
        public static void AgainstEmptyOrWhiteSpace(string value, string paramName)
        {
            if (value.IsNullOrWhiteSpace())
                throw new ArgumentException("string value must not be empty", paramName);
        }

        /// <summary>
        /// Check to avoid using empty strings.
        /// </summary>
        /// <param name="value">string being checked</param>
        /// <param name="message">Exception specific message</param>
        /// <param name="paramName">Name of the parameter throwing the exception</param>
        public static void AgainstEmpty(string value, string paramName, string message)
        {
            // Same check as the other AgainstEmpty overloads, but the caller supplies the
            // exception message.
            if (String.IsNullOrEmpty(value))
                throw new ArgumentException(message, paramName);
        }
        #endregion

        #region Range checks

        /// <summary>
        /// Check value is greater than or equal to the lower limit
        /// </summary>
        /// <typeparam name="T">Type of the values being checked where T : IComparable[T]</typeparam>
        /// <param name="lowerLimit">the lower limit</param>
        /// <param name="value">the value being checked</param>
        public static void GreaterOrEqual<T>(T lowerLimit, T value) where T : IComparable<T>
        {
            // Equal values pass, so lowerLimit itself is allowed; a null value of a reference type
            // throws NullReferenceException when CompareTo is called.
            if (value.CompareTo(lowerLimit) < 0)
            {
                // This single-string constructor takes the text as the parameter name, so the
                // formatted text becomes ParamName and the message is the default one.
                throw new ArgumentOutOfRangeException(string.Format("value: {0} must be GreaterOrEqual than lowerlimit {1}",
                    value, lowerLimit));
            }
        }

        /// <summary>
        /// Check value is greater than or equal to the lower limit
        /// </summary>
        /// <typeparam name="T">Type of the values being checked where T : IComparable[T]</typeparam>
        /// <param name="lowerLimit">the lower limit</param>
        /// <param name="value">the value being checked</param>
        /// <param name="paramName"></param>
        public static void GreaterOrEqual<T>(T lowerLimit, T value, string paramName) where T : IComparable<T>
        {
            if (value.CompareTo(lowerLimit) < 0)
            {
                // Uses the paramName and message constructor, so here the formatted text becomes
                // the exception message.
                throw new ArgumentOutOfRangeException(paramName,
                    string.Format("value: {0} must be GreaterOrEqual than lowerlimit {1}",
                                  value, lowerLimit));
            }
        }

        /// <summary>
        /// Check value is greater than or equal to the lower limit
        /// </summary>
        /// <typeparam name="T">Type of the values being checked where T : IComparable[T]</typeparam>
        /// <param name="lowerLimit">the lower limit</param>
        /// <param name="value">the value being checked</param>
        /// <param name="paramName"></param>
        /// <param name="message">additional message</param>
        public static void GreaterOrEqual<T>(T lowerLimit, T value, string paramName, string message) where T : IComparable<T>
        {
            // The caller's message replaces the formatted one, so the value and limit are not
            // included unless the caller adds them.
            if (value.CompareTo(lowerLimit) < 0)
            {
                throw new ArgumentOutOfRangeException(paramName, message);
            }
        }

        /// <summary>
        /// Check value is Less than or equal to the upper limit
        /// </summary>
        /// <typeparam name="T">Type of the values being checked where T : IComparable[T]</typeparam>
        /// <param name="upperLimit">the upper limit</param>
        /// <param name="value">the value being checked</param>
        public static void LessOrEqual<T>(T upperLimit, T value) where T : IComparable<T>
        {
            // Equal values pass, so upperLimit itself is allowed; CompareTo is called on the
            // value, not on the limit.
            if (value.CompareTo(upperLimit) > 0)
            {
                // As in the lower-limit overload, the formatted text becomes ParamName, not the
                // exception message.
                throw new ArgumentOutOfRangeException(string.Format("value: {0} must be LessOrEqual than upperLimit {1}",
                    value, upperLimit));
            }
        }

        /// <summary>
        /// Check value is Less than or equal to the upper limit
        /// </summary>
        /// <typeparam name="T">Type of the values being checked where T : IComparable[T]</typeparam>
        /// <param name="upperLimit">the upper limit</param>
        /// <param name="value">the value being checked</param>
        /// <param name="paramName"></param>
        public static void LessOrEqual<T>(T upperLimit, T value, string paramName) where T : IComparable<T>
        {
            if (value.CompareTo(upperLimit) > 0)
            {
                throw new ArgumentOutOfRangeException(paramName,
                    string.Format("value: {0} must be LessOrEqual than upperLimit {1}",
                                  value, upperLimit));
            }
        }
        /// <summary>
        /// Check value is Less than or equal to the upper limit
        /// </summary>
        /// <typeparam name="T">Type of the values being checked where T : IComparable[T]</typeparam>
        /// <param name="upperLimit">the upper limit</param>
        /// <param name="value">the value being checked</param>
        /// <param name="paramName"></param>
        /// <param name="message">additional message</param>
        public static void LessOrEqual<T>(T upperLimit, T value, string paramName, string message) where T : IComparable<T>
        {
            // The caller's message is used as is, with no value or limit added.
            if (value.CompareTo(upperLimit) > 0)
            {
                throw new ArgumentOutOfRangeException(paramName, message);
            }
        }
        #endregion

        #region assert equality

        public static void AreEqual<T>(T value1, T value2, string message)
            where T : IEquatable<T>
        {
            // Equals is called on value2, so a null value2 of a reference type throws
            // NullReferenceException instead of ArgumentException.
            if (value2.Equals(value1) == false)
            {
                throw new ArgumentException(message);
            }
        }
        #endregion

        #region File checks

        /// <summary>
        /// Check file exists, throws System.IO.FileNotFoundException if not found
        /// </summary>
        /// <param name="filePath">the path to the file</param>
        /// <param name="argumentName">The argument name</param>
        /// <param name="message">additional message</param>
        public static void AgainstFileNotExist(string filePath, string argumentName, string message)
        {
            // File.Exists returns false for null, empty, invalid or inaccessible paths, so each of
            // these ends in FileNotFoundException.
            if (!File.Exists(filePath))
            {
                // argumentName is not used; the exception carries only the message and the path.
                throw new FileNotFoundException(message, filePath);
            }
        }
        #endregion
    }
}
