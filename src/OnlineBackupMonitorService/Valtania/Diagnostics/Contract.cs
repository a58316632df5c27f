/*
 * Assertion helpers that throw AssertionFailedException when a condition is false. Any other
 * exception raised while asserting is wrapped: a bad format or null format arguments become
 * AssertionFormatException, and anything else becomes UnexpectedException. This keeps a failed
 * check apart from a broken one.
 */
using System;

namespace Valtania.Diagnostics {
    public static class Contract {
        public static void Assert(bool condition) {
            try {
                Assert(condition, "");
            } catch (AssertionFailedException) {
                throw;
            } catch (Exception e) {
                throw new UnexpectedException(e);
            }
        }

        public static void Assert(bool condition, String message) {
            if (!condition) {
                throw new AssertionFailedException(message);
            }
        }

        /// <summary>
        /// The message is formatted before the condition is checked, so a bad format string throws
        /// AssertionFormatException even when the condition holds; for example, the format "{1}"
        /// with one argument fails.
        /// </summary>
        public static void Assert(bool condition, String format, params Object[] args) {
            try {
                Assert(condition, String.Format(format, args));
            } catch (AssertionFailedException) {
                throw;
            } catch (ArgumentNullException e) {
                throw new AssertionFormatException(e);
            } catch (FormatException e) {
                throw new AssertionFormatException(e);
            } catch (Exception e) {
                throw new UnexpectedException(e);
            }
        }


        /// <summary>
        /// Derives directly from Exception, unlike the other two, so catching LogicErrorException
        /// does not catch it.
        /// </summary>
        public class AssertionFormatException : Exception {
            public AssertionFormatException(Exception innerException)
                : base("", innerException) {
            }
        }

        [CoverageExclude]
        public class LogicErrorException : Exception {
            public LogicErrorException()
                : base() {
            }

            public LogicErrorException(String message)
                : base(message) {
            }

            public LogicErrorException(String message, Exception innerException)
                : base(message, innerException) {
            }
        }

        [CoverageExclude]
        public class AssertionFailedException : LogicErrorException {
            public AssertionFailedException(String message)
                : base(message) {
            }
        }

        [CoverageExclude]
        public class UnexpectedException : LogicErrorException {
            public UnexpectedException(Exception innerException)
                : base("", innerException) {
            }
        }
    }
}
