namespace Metadata
{
    /// <remarks>
    /// This struct is immutable.
    /// </remarks>
    public struct TypedKeyValue
    {
        RepositoryKind m_repositoryKind;
        object m_location;
        /// <summary>
        /// Pairs a RepositoryKind key with an untyped value; both are set only here.
        /// </summary>
        internal TypedKeyValue(RepositoryKind repositoryKind, object location)
        {
            m_repositoryKind = repositoryKind;
            m_location = location;
        }

        public RepositoryKind Key
        {
            get { return m_repositoryKind; }
        }

        public object Value
        {
            get { return m_location; }
        }
    }
}
