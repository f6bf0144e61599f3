/*
 * Abstract base for selectors that match either a string or an ItemOrigin, with an overridable
 * verbose flag that starts false.
 */
namespace App {
    abstract class SelectorBase {
        bool verbose;

        internal abstract bool Matches(string text);
        internal abstract bool Matches(ItemOrigin origin);

        internal virtual bool Verbose {
            get { return verbose; }
            set { verbose = value; }
        }

        /// <summary>
        /// Calls to this method, including evaluation of their arguments, are dropped unless the
        /// SelectorTrace symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("SelectorTrace")]
        protected static void WriteTrace(
            string format,
            params object[] args) { }
    }
}
