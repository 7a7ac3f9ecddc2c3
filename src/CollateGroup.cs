/*
 * Holds the objects that share one collate value, plus a string-keyed dictionary type for such
 * groups. The group's list is created along with it and handed out as is, so callers that change
 * Objects change the group.
 */
using System;
using System.Collections.Generic;

namespace DynamoBIMCookbook
{
    internal class CollateGroup
    {
        #region Private attributes -------------------------------------------------------

        List<ProcessedObject> _objects;
        string _collateValue;

        #endregion

        #region Properties ---------------------------------------------------------------

        internal string CollateValue { get { return _collateValue; } }
        public List<ProcessedObject> Objects { get { return _objects; } }

        #endregion

        #region Public methods -----------------------------------------------------------

        /// <summary>
        /// Nothing prevents the same object from being added twice.
        /// </summary>
        internal void AddObject(ProcessedObject Object)
        {
            _objects.Add(Object);
        }

        #endregion

        #region Constructors -------------------------------------------------------------

        internal CollateGroup(string Value)
        {
            _objects = new List<ProcessedObject>();
            _collateValue = Value;
        }

        #endregion
    }

    /// <summary>
    /// Adds nothing beyond Dictionary, so adding an existing key throws as it would for any
    /// Dictionary.
    /// </summary>
    internal class CollateGroups : Dictionary<string, CollateGroup>
    {
        #region Constructors -------------------------------------------------------------

        public CollateGroups() : base() { }

        #endregion
    }



}
