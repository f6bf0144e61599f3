namespace R
{
    #region Using
    using System;
    #endregion


    /// <summary>
    /// Application-specific exception.
    /// </summary>
    public class ErC : System.ApplicationException
    {
        #region Constractor / Destractor
        /// <summary>
        /// Constractor
        /// </summary>
        /// <param name="a_message">
        /// In message  : Message string that was indicated the information of exception
        /// </param>
        public ErC(string a_message) : base(a_message)
        { }


        /// <summary>
        /// Constractor
        /// </summary>
        /// <param name="a_message">
        /// In message  : Message string that was indicated the information of exception
        /// </param>
        /// <param name="inner">
        /// In inner    : Exception object treated for references to exception from the external program 
        /// </param>
        public ErC(string a_message, Exception inner) : base(a_message, inner)
        { }
        #endregion
    }
};
