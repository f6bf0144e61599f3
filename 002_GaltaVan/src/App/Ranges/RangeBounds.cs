/*
 * Holds an origin together with a minimum and maximum as long values, fixed once by the
 * constructor and exposed through read-only getters.
 */
namespace App.Ranges {
    
    
    internal class RangeBounds
    {
        
        private long minimum;
        
        private long maximum;
        
        private long origin;
        
        /// <summary>
        /// Takes origin first, then minimum and maximum. Their order is never checked, so a minimum
        /// above the maximum or an origin outside them is stored as given.
        /// </summary>
        internal RangeBounds(long origin, long minimum, long maximum)
        {
            this.origin = origin;
            this.minimum = minimum;
            this.maximum = maximum;
        }
        
        internal long Minimum
        {
            get
            {
                return this.minimum;
            }
        }
        
        internal long Maximum
        {
            get
            {
                return this.maximum;
            }
        }
        
        internal long Origin
        {
            get
            {
                return this.origin;
            }
        }
    }
}
