/*
 * Looks up a named rule book vertex in an OrientDB graph database and, where one is linked, its
 * recipe parameter. ByName opens the connection and hands it to the internal constructor. The
 * constructor runs both lookups and swallows their failures. ByName then turns a missing vertex
 * into an exception after disposing the connection. The four fixed factories call ByName with the
 * same connection settings, differing only in book name and model type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Orient.Client;
using Orient.Client.API.Types;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Linq.Expressions;
using Autodesk.DesignScript.Runtime;
using System.Security.Cryptography;
using System.Reflection.Metadata;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// Regelboek
    /// </summary>
    public class Book : baseItem
    {

        #region Properties ---------------------------------------------------------------

        /// <summary>
        /// Stays null when the book's traversal does not yield a matching Parameters and
        /// RevitParams pair.
        /// </summary>
        RevitParameter _recipeParameter;

        public RevitParameter RecipeParameter { get { return _recipeParameter; } }

        internal ModelType _modelType;

        #endregion

        #region Private constructors -----------------------------------------------------

        /// <summary>
        /// Opvragen regelboek, privé bedoeld voor interne aanroep.
        /// </summary> 
        [IsVisibleInDynamoLibrary(false)]
        internal Book(ODatabase Owner, string BookName, string ModelEngine) : base(Owner)
        {
            // Any engine string other than "C3D", null included, selects RVT.
            if (ModelEngine == "C3D") _modelType = ModelType.C3D;
            else _modelType = ModelType.RVT;

            try
            {
                // The name is escaped because it sits between double quotes in the query. When
                // nothing matches, resultDoc[0] throws and the outer catch sets _vertex to null.
                List<ODocument> resultDoc = Owner.Query(CRUD.Select(VertexClassNames.Book, PropertyNames.Name + " = \"" + CRUD.EscapeString(BookName) + "\"", false));
                _vertex = resultDoc[0];

                try
                {
                    List<ODocument> resultoParam = Owner.Query(CRUD.Traverse(_vertex.ORID.RID, new List<string> { EdgeClassNames.RecipeParameter, EdgeClassNames.UsesCADParameter }, true, false));
                    // Index 0 is not checked; index 1 must be a Parameters vertex and index 2 a
                    // RevitParams vertex. Otherwise the list is nulled, the next line throws, and
                    // the empty catch leaves RecipeParameter null while the book itself stays
                    // usable.
                    if (resultoParam.Count < 3 || resultoParam[1].OClassName != VertexClassNames.Parameters || resultoParam[2].OClassName != VertexClassNames.RevitParams)
                    {
                        resultoParam = null;
                    }
                    _recipeParameter = new RevitParameter(this, resultoParam[1], resultoParam[2]);


                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
                _vertex = null;
            }


            //On success the class will have a vertex attached to it
        }

        #endregion

        #region Public constructors ------------------------------------------------------

        /// <summary>
        /// Opvragen regelboek.
        /// </summary>
        /// <param name="BookName">Naam regelboek</param>
        /// <returns>Regelboek</returns>
        public static Book ByName(string BookName, string Host, int Port, string User, string Passwd, string ModelType)
        {
            ODatabase oDatabase = new ODatabase(Host, Port, DatabaseConsts.dBName, ODatabaseType.Graph, User, Passwd);
            Book Book = new Book(oDatabase, BookName, ModelType);

            // _vertex is tested first, so RID, which dereferences the vertex, is only read when
            // one exists. The connection is disposed because no Book will hold it.
            if (Book._vertex == null || Book.RID == "")
            {
                oDatabase.Dispose();
                throw new InvalidOperationException("No connection with database!");
            }

            return Book;
        }

        public static Book ByROCOForRevit()
        {
            return Book.ByName(DatabaseConsts.SELLEVELBase, "cookbook-db.example", 2424, "dymano", "<database-password>", "RVT");
        }

        public static Book BySelmelioForRevit()
        {
            return Book.ByName(DatabaseConsts.SelmelioBase, "cookbook-db.example", 2424, "dymano", "<database-password>", "RVT");
        }

        public static Book ByROCOForC3D()
        {
            return Book.ByName(DatabaseConsts.SELLEVELBase, "cookbook-db.example", 2424, "dymano", "<database-password>", "C3D");
        }

        public static Book BySelmelioForC3D()
        {
            return Book.ByName(DatabaseConsts.SelmelioBase, "cookbook-db.example", 2424, "dymano", "<database-password>", "C3D");

        }

        #endregion

    }
}
