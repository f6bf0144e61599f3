namespace GaltaVan.Profiler.RealTime.Memory
{
    using System;

    /// <summary>
    /// Represents a comment instance.
    /// </summary>
    public sealed class RealTimeComment
    {
        private TimeSpan time;
        private string comment;
        private string category;

        /// <summary>
        /// Stores the values exactly as given; nothing here checks category or comment for null.
        /// </summary>
        internal RealTimeComment(TimeSpan time, string category, string comment)
        {
            this.time = time;
            this.category = category;
            this.comment = comment;
        }

        /// <summary>
        /// Gets the time of the comment.
        /// </summary>
        /// <value>The time.</value>
        public TimeSpan Time
        {
            get
            {
                return this.time;
            }
        }

        /// <summary>
        /// Gets the text of the comment.
        /// </summary>
        /// <value>The comment.</value>
        public string Comment
        {
            get
            {
                return this.comment;
            }
        }

        /// <summary>
        /// Gets the category of the comment or <c>null</c>.
        /// </summary>
        /// <value>The category.</value>
        public string Category
        {
            get
            {
                return this.category;
            }
        }
    }
}
