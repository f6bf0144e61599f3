/*
 * Serves as the base for real-time presentation objects. It gives them a read-only flag that is
 * fixed at construction, a guard that subclasses call before mutating, and change notification.
 * Each RaisePropertyChanged call fires PropertyChanged and then ItemChanged, so a listener can
 * subscribe to the general event alone. The static helpers compare single items or whole lists
 * through the abstract Matches, treating null the same way at both levels.
 */
namespace GaltaVan.Profiler.RealTime.Presenters
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;

    public abstract class RealTimePresentationItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Subclasses raise this only through RaisePropertyChanged, which follows it with
        /// ItemChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler ItemChanged;

        private readonly bool isReadOnly;

        public abstract bool Matches(RealTimePresentationItem other);

        /// <summary>
        /// The parameterless constructor leaves isReadOnly at false, so only this overload can make
        /// a read-only item.
        /// </summary>
        protected RealTimePresentationItem(bool isReadOnly)
        {
            this.isReadOnly = isReadOnly;
        }

        protected RealTimePresentationItem()
        {
        }

        public bool IsReadOnly
        {
            get
            {
                return this.isReadOnly;
            }
        }

        /// <summary>
        /// Subclass setters call this before storing a value, so the exception leaves the object
        /// unchanged.
        /// </summary>
        protected void CheckReadOnly()
        {
            if (this.IsReadOnly)
            {
                throw new InvalidOperationException("Cannot modify read-only object.");
            }
        }

        protected void RaisePropertyChanged(string memberName)
        {
            // The handler is copied to a local first so that an unsubscription between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler changedHandler = this.PropertyChanged;
            if (changedHandler != null)
            {
                changedHandler(this, new PropertyChangedEventArgs(memberName));
            }

            this.RaiseItemChanged();
        }

        protected void RaiseItemChanged()
        {
            EventHandler itemChangedHandler = this.ItemChanged;
            if (itemChangedHandler != null)
            {
                itemChangedHandler(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Two nulls, or the same instance passed twice, match. A single null does not match.
        /// Otherwise the first item's Matches decides the result.
        /// </summary>
        public static bool Matches<T>(T item1, T item2) where T : RealTimePresentationItem
        {
            if (object.ReferenceEquals(item1, item2))
            {
                return true;
            }
            else if (item1 == null || item2 == null)
            {
                return false;
            }

            return item1.Matches(item2);
        }

        /// <summary>
        /// Lists match only if they have the same count and the items at each index match in order.
        /// Null entries match only other nulls at the same index. For example, [a, null] matches
        /// [b, null] when a matches b, but does not match [null, b].
        /// </summary>
        internal static bool MatchesLists<TItem>(IList<TItem> list1, IList<TItem> list2)
            where TItem : RealTimePresentationItem
        {
            if (object.ReferenceEquals(list1, list2))
            {
                return true;
            }
            else if (list1 == null || list2 == null)
            {
                return false;
            }

            int count = list1.Count;
            if (count != list2.Count)
            {
                return false;
            }

            for (int ix = 0; ix < count; ix++)
            {
                TItem filter1 = list1[ix];
                TItem filter2 = list2[ix];
                if (filter1 == null)
                {
                    if (filter2 != null)
                    {
                        return false;
                    }
                }
                else
                {
                    if (filter2 == null)
                    {
                        return false;
                    }

                    if (!filter1.Matches(filter2))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
