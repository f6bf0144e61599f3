namespace Metadata
{
    /// <remarks>
    /// This struct is immutable.
    /// </remarks>
    public struct TypedKeyValue
    {
        jO m_repositoryKind;
        object m_location;
        /// <summary>
        /// Pairs a jO key with an untyped value; both are set only here.
        /// </summary>
        internal TypedKeyValue(jO repositoryKind, object location)
        {
            m_repositoryKind = repositoryKind;
            m_location = location;
        }

        public jO Key
        {
            get { return m_repositoryKind; }
        }

        public object Value
        {
            get { return m_location; }
        }
    }
}
