namespace Definitions
{
    /// <summary>
    /// 	Pairs a data element with its instances.
    /// </summary>
    public partial struct MemberLink
	{
        /// <summary>
        /// 	Gets the data element of the yielded statistics.
        /// </summary>
        public Yg Scope
		{
			// MemberLink is a struct, so a setter called on a copy does not change the stored
			// link.
			get { return s; }
            set { s = value; }
		}

        /// <summary>
        /// 	Gets the instances of the represented data element within the Catagraph.
        /// </summary>
        public InstanceSet Instances
		{
			get { return t; }
            set { t = value; }
		}
	}
}
