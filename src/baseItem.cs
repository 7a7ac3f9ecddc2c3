/*
 * Base for objects tied to one database vertex. It holds that vertex, an optional parent, and an
 * owner that is either the open database or a Book. Database resolves through the owner: a Book
 * owned by the database returns it directly, and items owned by a Book reach the same connection
 * through it.
 */
using System.Collections.Generic;
using Orient.Client;
using Autodesk.DesignScript.Runtime;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// Basisklasse voor items die aan een vertex in de database gekoppeld zijn.
    /// </summary>
    public class baseItem
    {
        #region Private attributes -------------------------------------------------------

        internal ODocument _vertex;
        baseItem _parent;
        /// <summary>
        /// Typed as object because it holds either an ODatabase or a Book, depending on which
        /// constructor was used.
        /// </summary>
        object _owner;

        #endregion

        #region Properties ---------------------------------------------------------------

        internal baseItem Parent { get { return _parent; } }

        /// <summary>
        /// ORID, RID, Name and Description all read _vertex and throw when it is null.
        /// </summary>
        internal ORID ORID { get { return _vertex.ORID; } }

        internal ODatabase Database
        {
            get
            {
                if (_owner == null)
                    return null;
                else if (_owner.GetType() == typeof(ODatabase))
                    return (ODatabase)_owner;
                else
                    return ((Book)_owner).Database;
            }
        }

        internal Book Owner
        {
            get
            {
                // Returns null when the owner is the database, as it is for a Book itself.
                if (_owner.GetType() == typeof(Book))
                    return (Book)_owner;
                else
                    return null;
            }
        }

        public string RID { get { return _vertex.ORID.RID; } }

        public string Name
        {
            get { return _vertex[PropertyNames.Name].ToString(); }
        }

        public string Description
        {
            get { return _vertex[PropertyNames.Desc].ToString(); }
        }

        #endregion

        #region Constructors -------------------------------------------------------------

        [IsVisibleInDynamoLibrary(false)]
        internal baseItem(ODatabase Owner)
        {
            _owner = Owner;
            _vertex = null;
        }

        [IsVisibleInDynamoLibrary(false)]
        internal baseItem(Book Owner)
        {
            _owner = Owner;
            _vertex = null;
        }

        [IsVisibleInDynamoLibrary(false)]
        internal baseItem(Book Owner, ODocument Vertex)
        {
            _owner = Owner;
            _vertex = Vertex;
        }

        #endregion

        #region Internal methods ---------------------------------------------------------

        internal void SetParent(baseItem parent)
        {
            _parent = parent;
        }

        #endregion
    }
}
