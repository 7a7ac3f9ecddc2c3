/*
 * Stores one collate setting for a Book (an auto-collate flag, an index and a value) and hands the
 * Book to the base type as owner.
 */
using Autodesk.DesignScript.Runtime;
using System;

namespace DynamoBIMCookbook
{
    public class CollateParameter : baseItem
    {
        internal bool _autoCollate;
        internal int _index;
        internal string _value;

        /// <summary>
        /// Hidden from the Dynamo library and internal, so only code in this assembly creates
        /// these.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal CollateParameter(Book Owner, bool autoCollate, int Index, string collateValue)
            : base(Owner)
        {
            _autoCollate = autoCollate;
            _index = Index;
            _value = collateValue;
        }
    }
}
