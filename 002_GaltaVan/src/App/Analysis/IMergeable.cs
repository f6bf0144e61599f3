namespace App.Analysis
{
    /// <summary>
    /// A collection of <typeparamref name="T"/> that can take over another one's contents and
    /// copy itself.
    /// </summary>
    public interface IMergeable<T>
    {
        /// <summary>
        /// Replaces the contents with those of <paramref name="other"/>.
        /// </summary>
        void Assign(IMergeable<T> other);

        /// <summary>
        /// Returns a copy holding the same entries.
        /// </summary>
        IMergeable<T> Clone();
    }
}
