/*
 * Exposes the struct's O and P fields as read-write properties; as with any struct, setting them
 * on a copy leaves the original unchanged.
 */
namespace App.Analysis
{
    public partial struct ScopeState
    {
        public NodeFlags Context
        {
            get
            {
                return this.O;
            }
            set
            {
                this.O = value;
            }
        }

        public InstanceSet Source
        {
            get
            {
                return this.P;
            }
            set
            {
                this.P = value;
            }
        }
    }
}
