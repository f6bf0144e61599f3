/*
 * Holds an unchangeable description of how to read one named element. The constructor that is
 * called decides what comes with the name: a ReaderAction, a default value, or nothing.
 */
using System;

namespace GaltaVan.Serialization
{
    public sealed class ElementReader
    {
        /// <summary>
        /// With this constructor, DefaultValue stays null and HasDefaultValue stays false.
        /// </summary>
        public
            ElementReader(string elementName, ReaderAction action)
        {
            m_elementName = elementName;
            m_action = action;
        }

        public
            ElementReader(string elementName, object defaultValue)
        {
            m_elementName = elementName;
            m_defaultValue = defaultValue;
            // The flag is set apart from the value, so a null default still counts as supplied;
            // the other two constructors leave the flag false.
            m_hasDefaultValue = true;
        }

        /// <summary>
        /// With the name-only constructor, Action and DefaultValue are both null and
        /// HasDefaultValue is false.
        /// </summary>
        public
            ElementReader(string elementName)
        {
            m_elementName = elementName;
        }

        #region Properties

        public string
            ElementName
        {
            get { return m_elementName; }
        }

        public ReaderAction
            Action
        {
            get { return m_action; }
        }

        public object
            DefaultValue
        {
            get { return m_defaultValue; }
        }

        public bool
            HasDefaultValue
        {
            get { return m_hasDefaultValue; }
        }

        #endregion

        private string
            m_elementName;

        private ReaderAction
            m_action;

        private object
            m_defaultValue;

        private bool
            m_hasDefaultValue;
    }
}
